/*
 * Tests Form1 against its database. One test runs the whole program and checks that a bitmap is
 * stored for a note. The others call obtenerdatos and GeneraTextoPlano directly. Query connects
 * with the server, database, user and password that a new Form1 holds.
 */
namespace FECodigoBarra.Tests
{
    using System;
    using System.Diagnostics;
    using System.Text;
    using MySqlConnector;
    using Xunit;

    // Run after stubs/start, which loads db/FECodigoBarra.sql and starts the SQL Server stand-in.
    public class Form1Tests
    {
        private const string Nota = "N00011000000018";

        [Fact]
        public void StartStoresTheBarcodeImageOfTheDocument()
        {
            // Deleting the row first means the later SELECT can only find an image stored by this
            // run.
            Query("DELETE FROM DocumentoImagenBarra WHERE CodigoDocumento = @codigo", Nota);
            // CodeBase, not Location: the test runner runs a shadow copy of the program's assembly.
            string program = new Uri(typeof(Form1).Assembly.CodeBase).LocalPath;
            Process start = Process.Start(new ProcessStartInfo("mono", program) { UseShellExecute = false });
            start.WaitForExit();

            Assert.Equal(0, start.ExitCode);
            byte[] image = (byte[])Query("SELECT Imagen FROM DocumentoImagenBarra WHERE CodigoDocumento = @codigo", Nota);
            // A Windows bitmap begins with the ASCII bytes BM, so this checks the stored format
            // and not the picture.
            Assert.Equal("BM", Encoding.ASCII.GetString(image, 0, 2));
        }

        [Fact]
        public void ObtenerdatosSplitsDocumentAndAmount()
        {
            using (Form1 form = new Form1())
            {
                // The fields are cleared so the assertion sees only values set by this call.
                form.documento = "";
                form.importeLetra = "";
                form.obtenerdatos("x|F001-00000123|CIEN Y 00/100");
                // The second and third '|' fields become documento and importeLetra, and prefijo
                // is expected to be the first letter of the document.
                Assert.Equal(("F001-00000123", "CIEN Y 00/100", "F"), (form.documento, form.importeLetra, form.prefijo));

                form.documento = "";
                form.importeLetra = "";
                // Input with no '|' lacks those fields and is expected to throw rather than leave
                // empty values.
                Assert.Throws<ArgumentOutOfRangeException>(() => form.obtenerdatos("x"));
            }
        }

        [Fact]
        public void GeneraTextoPlanoBuildsTheNoteLayout()
        {
            // In the note layout the amount in words comes third, while the invoice puts it
            // eleventh.
            AssertPayload("N", Nota, "SETENTA Y SEIS Y 50/100",
                "20512345678", "07", "SETENTA Y SEIS Y 50/100", "N001", "00000018", "11.67", "76.50", "2026-12-13", "6",
                "20100070970", "P001", "64.83", "11.67", "P002");
        }

        [Fact]
        public void GeneraTextoPlanoBuildsTheInvoiceLayout()
        {
            AssertPayload("F", "F001-00000123", "CIEN Y 00/100",
                "20512345678", "01", "F001", "00000123", "15.25", "100.00", "2026-12-10", "6", "CIEN Y 00/100",
                "20100070970", "0", "P001", "84.75", "15.25", "S010", "15.00");
        }

        [Fact]
        public void GeneraTextoPlanoFailsOnAnUnknownDocument()
        {
            using (Form1 form = new Form1())
            {
                Assert.False(form.GeneraTextoPlano("F", "F999-99999999", "CERO"));
            }
            // COUNT(*) comes back as a 64-bit integer, so 0L is needed for the boxed values to
            // compare equal.
            Assert.Equal(0L, Query("SELECT COUNT(*) FROM DocumentoImagenBarra WHERE CodigoDocumento = @codigo", "F999-99999999"));
        }

        private static void AssertPayload(string prefijo, string documento, string importeLetra, params string[] lines)
        {
            using (Form1 form = new Form1())
            {
                Assert.True(form.GeneraTextoPlano(prefijo, documento, importeLetra));
                // textoPlano holds one value per line, and CodigoBarras holds the same values
                // joined with '|'.
                Assert.Equal(string.Join(Environment.NewLine, lines), form.textoPlano);
                Assert.Equal(string.Join("|", lines), form.CodigoBarras);
            }
        }

        // Reads MariaDB directly, as the program's user, on the machine that SERVIDOR names.
        private static object Query(string sql, string codigo)
        {
            using (Form1 form = new Form1())
            using (MySqlConnection db = new MySqlConnection($"Server={form.serv};Database={form.bd};User ID={form.usu};Password={form.pas}"))
            {
                db.Open();
                MySqlCommand command = new MySqlCommand(sql, db);
                command.Parameters.AddWithValue("@codigo", codigo);
                return command.ExecuteScalar();
            }
        }
    }
}
