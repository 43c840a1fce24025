/*
 * Exercises the PDF verifier on files built with the test PKI: the order in which VerifySign and
 * VerifySignTsa return two incremental signatures, the report for an unsigned PDF, trust per
 * signer, and a page event that stamps text on every page. FirmadoDosVeces builds the shared
 * two-signature file, with the good signer first and the second signer on top.
 */
using System.IO;
using System.Text;
using iTextSharp.text.pdf;
using Xunit;

namespace SignVideo.Tests
{
    [Collection("Entorno")]
    public class PdfTests
    {
        private readonly Entorno objEnv;

        public PdfTests(Entorno env)
        {
            objEnv = env;
        }

        /// <summary>
        /// Each signing step reads the previous file and appends to it, so acta2.pdf keeps the
        /// first signature intact under the second.
        /// </summary>
        private string FirmadoDosVeces()
        {
            Pki.EscribirPdf(objEnv.Pki.Path("acta.pdf"), 1);
            Pki.FirmarPdf(objEnv.Pki.Path("acta.pdf"), objEnv.Pki.Path("acta1.pdf"), objEnv.Bueno, null);
            Pki.FirmarPdf(objEnv.Pki.Path("acta1.pdf"), objEnv.Pki.Path("acta2.pdf"), objEnv.Segundo, null);
            return objEnv.Pki.Path("acta2.pdf");
        }

        [Fact]
        public void VerifySign_lists_the_last_signature_first()
        {
            string strRet = string.Empty;
            RetVerify[] arrRet = new VerifyPdfFiles().VerifySign(FirmadoDosVeces(), false, ref strRet);
            Assert.Equal(2, arrRet.Length);
            Assert.Equal("Firmante Segundo", arrRet[0].SignedBy);
            Assert.Equal("Firmante Bueno", arrRet[1].SignedBy);
            Assert.True(arrRet[0].Integro && arrRet[1].Integro);
            Assert.Contains("INFORME DE: acta2.pdf", strRet);
        }

        [Fact]
        public void VerifySignTsa_lists_signatures_in_order_and_reports_an_unsigned_pdf()
        {
            string strRet = string.Empty;
            RetVerify[] arrRet = new VerifyPdfFiles().VerifySignTsa(FirmadoDosVeces(), false, ref strRet);
            Assert.Equal(new[] { "Firmante Bueno", "Firmante Segundo" }, System.Array.ConvertAll(arrRet, r => r.SignedBy));
            // No TSA client was given when signing, so the signature carries no time stamp and
            // RespTsa stays null.
            Assert.Null(arrRet[0].RespTsa);

            Pki.EscribirPdf(objEnv.Pki.Path("sin.pdf"), 1);
            Assert.Empty(new VerifyPdfFiles().VerifySignTsa(objEnv.Pki.Path("sin.pdf"), false, ref strRet));
            // An unsigned file yields an empty array, and the report is set to exactly this line
            // rather than appended to the earlier one.
            Assert.Equal("    DOCUMENTO NO FIRMADO.\r\n", strRet);
        }

        [Fact]
        public void A_signer_from_an_unknown_CA_is_not_trusted()
        {
            Pki.EscribirPdf(objEnv.Pki.Path("ajeno.pdf"), 1);
            Pki.FirmarPdf(objEnv.Pki.Path("ajeno.pdf"), objEnv.Pki.Path("ajeno1.pdf"), objEnv.Bueno, null);
            Pki.FirmarPdf(objEnv.Pki.Path("ajeno1.pdf"), objEnv.Pki.Path("ajeno2.pdf"), objEnv.Ajeno, null);
            string strRet = string.Empty;
            // The outside signer signed last; VerifySignTsa keeps signing order, so index 1 is the
            // untrusted one, while VerifySign below reverses it.
            RetVerify[] arrRet = new VerifyPdfFiles().VerifySignTsa(objEnv.Pki.Path("ajeno2.pdf"), false, ref strRet);
            Assert.True(arrRet[0].DeConfianza);
            Assert.False(arrRet[1].DeConfianza);
            Assert.Contains("Confianza: False", strRet);
            arrRet = new VerifyPdfFiles().VerifySign(objEnv.Pki.Path("ajeno2.pdf"), false, ref strRet);
            Assert.False(arrRet[0].DeConfianza);
            Assert.True(arrRet[1].DeConfianza);
        }

        [Fact]
        public void MyPdfPageEventHelpCVS_writes_its_text_on_every_page()
        {
            string strPdf = objEnv.Pki.Path("pie.pdf");
            Pki.EscribirPdf(strPdf, 2, new MyPdfPageEventHelpCVS { text = "CSV 0A1B2C" });
            PdfReader objReader = new PdfReader(strPdf);
            Assert.Equal(2, objReader.NumberOfPages);
            for (int i = 1; i <= 2; i++)
            {
                // Page content bytes are decoded with code page 1252 so the literal PDF string,
                // parentheses included, can be searched as text.
                Assert.Contains("(CSV 0A1B2C)", Encoding.GetEncoding(1252).GetString(objReader.GetPageContent(i)));
            }
        }
    }
}
