/*
 * Runs every licence-gated job of the signing and CSV classes against real inputs and checks that
 * each one refuses with the licence-serial message and leaves the file system as it found it. Each
 * case gets a one-page PDF, a three-byte first-signature file and the good signer's PFX, then a
 * switch calls the job named by the case.
 */
using System.IO;
using Xunit;

namespace SignVideo.Tests
{
    /// <summary>The licence stand-in refuses, so each licence-gated job stops there.</summary>
    [Collection("Entorno")]
    public class LicenceTests
    {
        /// <summary>
        /// Injected by xUnit from the fixture shared by the "Entorno" collection, so every class in
        /// that collection reuses one test PKI.
        /// </summary>
        private readonly Entorno objEnv;

        public LicenceTests(Entorno env)
        {
            objEnv = env;
        }

        [Theory]
        [InlineData("SignCMS")]
        [InlineData("SecondSignCMS")]
        [InlineData("TsaSignCMS")]
        [InlineData("SecondTsaSignCMS")]
        [InlineData("SignPdf")]
        [InlineData("TsaAndSignPdf")]
        [InlineData("TsaAndSignPdfOcsp")]
        [InlineData("GetCSVDoc")]
        [InlineData("InsertaCSV")]
        public void Licence_gated_job_refuses_and_writes_nothing(string job)
        {
            string strIn = objEnv.Pki.Path(job + ".pdf");
            Pki.EscribirPdf(strIn, 1);
            // Kept so the last assertions can prove the input PDF was not rewritten.
            byte[] bytIn = File.ReadAllBytes(strIn);
            // Three arbitrary bytes, not a CMS structure; only the second-signature jobs read it,
            // and the test checks the file still exists afterwards.
            string strFirst = objEnv.Escribir(job + ".p7s", new byte[] { 1, 2, 3 });
            // Never created here; the jobs receive it next to a separate file name, and the test
            // asserts that no directory of this path appears.
            string strOut = objEnv.Pki.Path("salida-" + job);
            string strPfx = objEnv.Bueno.Pfx, strPass = Firmante.Password, strRet = string.Empty;
            bool bRet = false;
            switch (job)
            {
                case "SignCMS": bRet = new SignVideoFiles().SignCMS(strIn, strPfx, strPass, strOut, "f.p7s", false, ref strRet); break;
                case "SecondSignCMS": bRet = new SignVideoFiles().SecondSignCMS(strIn, strFirst, strPfx, strPass, strOut, "f.p7s", false, ref strRet); break;
                case "TsaSignCMS": bRet = new SignVideoFiles().TsaSignCMS(Entorno.TsaUrl, Entorno.TsaUser, Entorno.TsaPassword, strIn, strPfx, strPass, strOut, "f.p7s", false, ref strRet); break;
                case "SecondTsaSignCMS": bRet = new SignVideoFiles().SecondTsaSignCMS(Entorno.TsaUrl, Entorno.TsaUser, Entorno.TsaPassword, strIn, strFirst, strPfx, strPass, strOut, "f.p7s", false, ref strRet); break;
                case "SignPdf": bRet = new SignPdfFiles().SignPdf(strIn, strPfx, strPass, strOut, "f.pdf", true, false, ref strRet); break;
                case "TsaAndSignPdf": bRet = new SignPdfFiles().TsaAndSignPdf(Entorno.TsaUrl, Entorno.TsaUser, Entorno.TsaPassword, strIn, strPfx, strPass, strOut, "f.pdf", true, false, ref strRet); break;
                case "TsaAndSignPdfOcsp": bRet = new SignPdfFiles().TsaAndSignPdf(Entorno.TsaUrl, Entorno.TsaUser, Entorno.TsaPassword, Entorno.OcspUrl, strIn, strPfx, strPass, strOut, "f.pdf", true, false, ref strRet); break;
                // The two CSV jobs return their message instead of a bool, so bRet keeps its
                // initial false for them and only the message assertion really tests them.
                case "GetCSVDoc": strRet = new GetCSV().GetCSVDoc(new byte[] { 1 }, bytIn); break;
                case "InsertaCSV": strRet = new GetCSV().InsertaCSV(strIn, "CSV", 10, 10, 8); break;
            }
            Assert.False(bRet);
            Assert.Contains("Número de serie de la licencia incorrecto", strRet);
            Assert.False(Directory.Exists(strOut));
            Assert.Equal(bytIn, File.ReadAllBytes(strIn));
            Assert.True(File.Exists(strFirst));
        }
    }
}
