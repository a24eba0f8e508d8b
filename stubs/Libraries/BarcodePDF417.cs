// Stand-in for iTextSharp's BarcodePDF417 (the iTextSharp package is not served): the served
// iTextSharp.LGPLv2.Core encodes the PDF417 symbol, and this draws its bits into a Bitmap (the
// package's own CreateDrawingImage, which this hides, makes a SkiaSharp image instead).
namespace iTextSharp.text.pdf
{
    using System.Drawing;

    public class BarcodePDF417 : BarcodePdf417
    {
        /// <summary>One pixel a module, YHeight pixels a row.</summary>
        public new Image CreateDrawingImage(Color foreground, Color background)
        {
            this.PaintCode();
            int stride = (this.BitColumns + 7) / 8;
            int rowHeight = (int)this.YHeight;
            Bitmap image = new Bitmap(this.BitColumns, this.CodeRows * rowHeight);
            for (int y = 0; y < image.Height; y++)
            {
                for (int x = 0; x < this.BitColumns; x++)
                {
                    bool dark = (this.OutBits[(y / rowHeight) * stride + x / 8] & (0x80 >> (x % 8))) != 0;
                    image.SetPixel(x, y, dark ? foreground : background);
                }
            }
            return image;
        }
    }
}
