// Stand-in for Carvajal.FEPE.PreSC.Core's GeneratorCdp, which is not served anywhere: it turns the
// plain-text payload, one value a line, into the barcode string, those lines joined with '|'.
namespace Carvajal.FEPE.PreSC.Core
{
    using System;

    public class GeneratorCdp
    {
        public string GetStringBarCodeForInvoiceCdp(string textoPlano)
        {
            return textoPlano.Replace(Environment.NewLine, "|");
        }

        public string GetStringBarCodeForNoteCdp(string textoPlano)
        {
            return this.GetStringBarCodeForInvoiceCdp(textoPlano);
        }
    }
}
