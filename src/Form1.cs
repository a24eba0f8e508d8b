/*
 * Turns a document code into a PDF417 barcode image stored in SQL Server, running once when the
 * form loads and then quitting. Form1_Load splits a pipe-separated input string through
 * obtenerdatos, which fills the shared fields documento, importeLetra and prefijo.
 * GeneraTextoPlano then reads a header row and detail rows from two stored procedures and joins
 * selected values into the newline-separated textoPlano. It passes that text to GeneratorCdp for
 * barcode text, renders the result as a bitmap and writes the bytes back through a third
 * procedure. Values and errors travel between methods through public fields, so obtenerdatos must
 * run on cleared fields before GeneraTextoPlano.
 */
namespace FECodigoBarra
{
    using System;
    using System.Configuration;
    using System.Data;
    using System.Data.SqlClient;
    using System.Drawing;
    using System.IO;
    using System.Windows.Forms;
    using Carvajal.FEPE.PreSC.Core;
    using iTextSharp.text.pdf;

    public partial class Form1 : Form
    {
        /// <summary>
        /// Server and database names come from the application's own configuration file, so both
        /// keys must be present there before the form can be constructed.
        /// </summary>
        public string serv = config.AppSettings.Settings["SERVIDOR"].Value;
        public string bd = config.AppSettings.Settings["BASEDATO"].Value;

        /// <summary>
        /// These credentials go straight into the connection string built in GeneraTextoPlano.
        /// </summary>
        public string usu = "dbuser";
        public string pas = "<DB_PASSWORD>";

        /// <summary>
        /// Holds the exception message from the last failed GeneraTextoPlano call; it is left
        /// unchanged on success.
        /// </summary>
        public string mensaje;
        public string xInforest;
        public string prefijo;
        public string documento;
        public string importeLetra;
        public string CodigoBarras;
        /// <summary>
        /// Mirrors the return value of GeneraTextoPlano and is set in both its success and catch
        /// paths.
        /// </summary>
        public bool lGeneraCod;
        public string textoPlano;


        public Form1()
        {
            this.InitializeComponent();
        }
        /// <summary>
        /// Static, so the configuration is opened once per process and is ready before the instance
        /// initializers that read SERVIDOR and BASEDATO run.
        /// </summary>
        private static System.Configuration.Configuration config =
         System.Configuration.ConfigurationManager.OpenExeConfiguration(
         System.Configuration.ConfigurationUserLevel.None);

        /// <summary>
        /// Runs the whole job with no user input: split the input string, build and store the
        /// barcode, then quit. The form is never left open to interact with. A failure writes its
        /// message to the error output and quits with exit code 1.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {

            // obtenerdatos appends to these fields rather than assigning them, so they must be
            // emptied before it runs.
            documento = "";
            importeLetra = "";
            // The input is fixed here in the shape "field0|document code|amount in words"; only
            // the second and third fields are used.
            xInforest = "C:\\Users\\Usuario\\Desktop\\PROYECTO PRUEBA VB\\FacturacionElectronica|N00011000000018|SETENTA Y SEIS Y 50/100";

            obtenerdatos(xInforest);

            // The barcode generation is called with values parsed into the fields above, with
            // prefijo taken from the first character of documento.
            if (!GeneraTextoPlano(prefijo, documento, importeLetra))
            {
                Console.Error.WriteLine(mensaje);
                Environment.ExitCode = 1;
            }

            Application.Exit();
        }

        /// <summary>
        /// Walks the string one character at a time; cont counts the pipes seen so far and picks
        /// which field the character belongs to.
        /// </summary>
        public void obtenerdatos(string cadena)
        {
            int cont = 0;
            int cont1 = 0;

            while (cont1 < cadena.Length)
            {
                string c = cadena.Substring(cont1, 1);
                if (c != "|")
                {
                    // Characters before the first pipe (cont 0) and after a third pipe (cont 3 or
                    // more) are dropped. For example, "x|N01|DIEZ" gives documento "N01" and
                    // importeLetra "DIEZ".
                    if (cont == 1)
                    {
                        documento = documento + c;
                    }

                    if (cont == 2)
                    {
                        importeLetra = importeLetra + c;
                    }
                }
                else
                {
                    // The pipe itself is never copied; it only moves on to the next field.
                    cont = cont + 1;
                }

                cont1 = cont1 + 1;
            }


            // Throws if no second field was found and documento is empty; for "N01" this gives
            // "N".
            prefijo = documento.Substring(0, 1);

        }
        /// <summary>
        /// Returns true only when the payload is built, the barcode generated and the image stored.
        /// Any exception along the way, including a missing row or column, turns into false and
        /// leaves its message in mensaje. The connection is closed either way.
        /// </summary>
        public bool GeneraTextoPlano(string prefijo, string documento, string importeLetra)
        {
            SqlConnection cn = null;
            try
            {
                textoPlano = "";

                // The connection is opened before the try block's work and is disposed in finally,
                // so every later command reuses it.
                cn = new SqlConnection("Data Source=" + serv + "; Initial Catalog=" + bd + ";Persist Security Info=True ;User ID=" + usu + ";Password=" + pas);
                cn.Open();

                SqlCommand cm = new SqlCommand("USP_FactDocumentoVentaTXT", cn);
                cm.CommandType = CommandType.StoredProcedure;
                // Values longer than the declared sizes of 20 and 205 characters would not fit
                // these parameters.
                cm.Parameters.Add("@CodigoDocumento", SqlDbType.NVarChar, 20).Value = documento;
                cm.Parameters.Add("@ImporteLetra", SqlDbType.NVarChar, 205).Value = importeLetra;
                SqlDataAdapter da1 = new SqlDataAdapter(cm);
                DataSet ds = new DataSet();
                da1.Fill(ds);

                // An "N" prefix reads 13 columns from the first header row, and any other prefix
                // reads 12. A row that has too few columns throws, so the method returns false.
                if (prefijo == "N")
                {
                    string c1 = ds.Tables[0].Rows[0][0].ToString();
                    string c2 = ds.Tables[0].Rows[0][1].ToString();
                    string c3 = ds.Tables[0].Rows[0][2].ToString();
                    string c4 = ds.Tables[0].Rows[0][3].ToString();
                    string c5 = ds.Tables[0].Rows[0][4].ToString();
                    string c6 = ds.Tables[0].Rows[0][5].ToString();
                    string c7 = ds.Tables[0].Rows[0][6].ToString();
                    string c8 = ds.Tables[0].Rows[0][7].ToString();
                    string c9 = ds.Tables[0].Rows[0][8].ToString();
                    string c10 = ds.Tables[0].Rows[0][9].ToString();
                    string c11 = ds.Tables[0].Rows[0][10].ToString();
                    string ti1 = ds.Tables[0].Rows[0][11].ToString();
                    string ti2 = ds.Tables[0].Rows[0][12].ToString();

                    // Each value is added as its own line, and c9 goes right after the first two
                    // lines in this branch.
                    textoPlano = c1 + Environment.NewLine + c2;

                    textoPlano = textoPlano + Environment.NewLine + c9;

                    // A value whose text is exactly 9 characters long is left out, and any other
                    // length, including empty, is appended. For example, if c1="A", c2="B", c9="C"
                    // and c3 through c8 are each 9 characters long, the text so far is "A", "B",
                    // "C" on three lines.
                    if (c3.Length == 9) { }
                    else
                    {
                        textoPlano = textoPlano + Environment.NewLine + c3;
                    }

                    if (c4.Length == 9) { }
                    else
                    {
                        textoPlano = textoPlano + Environment.NewLine + c4;
                    }

                    if (c5.Length == 9) { }
                    else
                    {
                        textoPlano = textoPlano + Environment.NewLine + c5;
                    }

                    if (c6.Length == 9) { }
                    else
                    {
                        textoPlano = textoPlano + Environment.NewLine + c6;
                    }

                    if (c7.Length == 9) { }
                    else
                    {
                        textoPlano = textoPlano + Environment.NewLine + c7;
                    }

                    if (c8.Length == 9) { }
                    else
                    {
                        textoPlano = textoPlano + Environment.NewLine + c8;
                    }

                    // c10 is always appended, and the values after it are skipped when their text
                    // is exactly "0".
                    textoPlano = textoPlano + Environment.NewLine + c10;

                    if (c11 == "0") { }
                    else
                    {
                        textoPlano = textoPlano + Environment.NewLine + c11;
                    }

                    if (ti1 == "0") { }
                    else
                    {
                        textoPlano = textoPlano + Environment.NewLine + ti1;
                    }

                    if (c11 == "0") { }
                    else
                    {
                        textoPlano = textoPlano + Environment.NewLine + ti2;
                    }
                }
                else
                {
                    string d1 = ds.Tables[0].Rows[0][0].ToString();
                    string d2 = ds.Tables[0].Rows[0][1].ToString();
                    string d3 = ds.Tables[0].Rows[0][2].ToString();
                    string d4 = ds.Tables[0].Rows[0][3].ToString();
                    string d5 = ds.Tables[0].Rows[0][4].ToString();
                    string d6 = ds.Tables[0].Rows[0][5].ToString();
                    string d7 = ds.Tables[0].Rows[0][6].ToString();
                    string d8 = ds.Tables[0].Rows[0][7].ToString();
                    string d9 = ds.Tables[0].Rows[0][8].ToString();
                    string d10 = ds.Tables[0].Rows[0][9].ToString();
                    string d11 = ds.Tables[0].Rows[0][10].ToString();
                    string tip1 = ds.Tables[0].Rows[0][11].ToString();

                    // Unlike the "N" branch, this one goes straight from the first two values to
                    // d3 through d8, and appends d9 afterwards.
                    textoPlano = d1 + Environment.NewLine + d2;

                    if (d3.Length == 9) { }
                    else
                    {
                        textoPlano = textoPlano + Environment.NewLine + d3;
                    }

                    if (d4.Length == 9) { }
                    else
                    {
                        textoPlano = textoPlano + Environment.NewLine + d4;
                    }

                    if (d5.Length == 9) { }
                    else
                    {
                        textoPlano = textoPlano + Environment.NewLine + d5;
                    }

                    if (d6.Length == 9) { }
                    else
                    {
                        textoPlano = textoPlano + Environment.NewLine + d6;
                    }

                    if (d7.Length == 9) { }
                    else
                    {
                        textoPlano = textoPlano + Environment.NewLine + d7;
                    }

                    if (d8.Length == 9) { }
                    else
                    {
                        textoPlano = textoPlano + Environment.NewLine + d8;
                    }

                    textoPlano = textoPlano + Environment.NewLine + d9;

                    // The comparison is on exact text, so a value such as "0.00" would still be
                    // appended.
                    if (d10 == "0") { }
                    else
                    {
                        textoPlano = textoPlano + Environment.NewLine + d10;
                    }

                    if (d11 == "0") { }
                    else
                    {
                        textoPlano = textoPlano + Environment.NewLine + d11;
                    }

                    if (d10 == "0") { }
                    else
                    {
                        textoPlano = textoPlano + Environment.NewLine + tip1;
                    }
                }

                string codigo = "";
                string sub = "";
                string sub_imp = "";

                // The detail procedure is keyed only by the document code and does not take the
                // amount text.
                SqlCommand cmd = new SqlCommand("USP_FactDocumentoVentaDetalleTXT", cn);
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add("@CodigoDocumento", SqlDbType.NVarChar, 20).Value = documento;
                SqlDataAdapter da = new SqlDataAdapter(cmd);
                DataSet dss = new DataSet();
                da.Fill(dss);

                // With no detail rows the loop does nothing, and the header text alone is encoded.
                int lg = dss.Tables[0].Rows.Count;

                int i = 0;
                while (i < lg)
                {
                    // Each detail row adds its first column unconditionally. The next two columns
                    // are added only when their text differs from exactly "0.00".
                    codigo = dss.Tables[0].Rows[i][0].ToString();
                    sub = dss.Tables[0].Rows[i][1].ToString();
                    sub_imp = dss.Tables[0].Rows[i][2].ToString();

                    textoPlano = textoPlano + Environment.NewLine + codigo;

                    if (sub == "0.00") { }
                    else
                    {
                        textoPlano = textoPlano + Environment.NewLine + sub;
                    }

                    if (sub_imp == "0.00") { }
                    else
                    {
                        textoPlano = textoPlano + Environment.NewLine + sub_imp;
                    }
                    i = i + 1;
                }

                GeneratorCdp gen = new GeneratorCdp();

                // Only "F" and "B" use the invoice encoder; every other prefix, "N" included, goes
                // to the note encoder.
                if (prefijo == "F" || prefijo == "B")
                {
                    CodigoBarras = gen.GetStringBarCodeForInvoiceCdp(textoPlano); //FACTURA Y BOLETA
                }
                else
                {
                    CodigoBarras = gen.GetStringBarCodeForNoteCdp(textoPlano); //NOTA CREDITO Y DEBITO
                }

                // Options 0 keeps the encoder's default behaviour, and error level 5 sets the
                // PDF417 error-correction level for the rendered symbol.
                BarcodePDF417 pdf417 = new BarcodePDF417();
                pdf417.Options = 0;
                pdf417.ErrorLevel = 5;
                pdf417.SetText(CodigoBarras);
                // The symbol is drawn black on white and copied into a Bitmap so it can be saved
                // in a chosen format.
                Bitmap image = new Bitmap(pdf417.CreateDrawingImage(Color.Black, Color.White));

                // Save the image to a stream 
                MemoryStream memStream = new MemoryStream();
                // This only pre-sizes the buffer; the stream grows past it if the image is larger.
                memStream.Capacity = 7999;
                // Saving as BMP produces a complete BMP file, header included, and these are the
                // bytes that get stored.
                image.Save(memStream, System.Drawing.Imaging.ImageFormat.Bmp);
                // Finally return the content of the memory stream as byte[] data 
                byte[] ImageComoBinario = memStream.ToArray();

                // The image is stored under the same document code that was used to read the data.
                SqlCommand cmdd = new SqlCommand("USP_FactImagenBarra", cn);
                cmdd.CommandType = CommandType.StoredProcedure;
                cmdd.Parameters.Add("@CodigoDocumento", DbType.String);
                cmdd.Parameters["@CodigoDocumento"].Value = documento;
                // The parameter type is inferred from the byte array value.
                cmdd.Parameters.Add("@Imagen", ImageComoBinario);
                cmdd.ExecuteNonQuery();

                // Success is recorded only after the image write returns without throwing.
                lGeneraCod = true;
            }
            catch (Exception ex)
            {
                // Any failure in connecting, reading, encoding or storing ends up here, so the
                // caller only sees false plus this message.
                mensaje = ex.Message;
                lGeneraCod = false;
            }
            finally
            {
                if (cn != null)
                {
                    // Disposing also closes the connection, whether or not the work above
                    // succeeded.
                    cn.Dispose();
                }
            }
            return lGeneraCod;
        }
    }
}
