/*
 * Checks time stamping from the test time-stamp authority end to end: a video signature made by
 * SignMsgSC and a PDF signature made through the PDF helper with an ITSAClient both come back from
 * the verifiers with a valid stamp issued by the test TSA and a recent time. A wrong TSA password
 * must make GetTimestamp throw.
 */
using System;
using System.IO;
using VideoActasLib.CamerFirmaInterface;
using Xunit;

namespace SignVideo.Tests
{
    /// <summary>Time stamps from the TSA stand-in, added behind the licence check.</summary>
    [Collection("Entorno")]
    public class TsaTests
    {
        private readonly Entorno objEnv;

        public TsaTests(Entorno env)
        {
            objEnv = env;
        }

        [Fact]
        public void SignMsgSC_time_stamps_a_video_signature_that_VerifySign_reports()
        {
            byte[] bytVideo = new byte[3000];
            string strVideo = objEnv.Escribir("tsa.mp4", bytVideo);
            string strSign = objEnv.Escribir("tsa.p7s", CSignVideoFiles.SignMsgSC(Entorno.TsaUrl, Entorno.TsaUser, Entorno.TsaPassword, bytVideo, objEnv.Bueno.X509, true));
            string strRet = string.Empty;

            RetVerify objRet = new VerifyVideoFiles().VerifySign(strVideo, strSign, false, ref strRet);
            Assert.True(objRet.Integro);
            Assert.Contains("CN=TSA de pruebas", objRet.RespTsa.IssueTsa);
            Assert.True(objRet.RespTsa.VerifyTimeStamp);
            // The video path's stamp time is checked against UTC, within five minutes either way.
            Assert.InRange(objRet.RespTsa.FecTsa, DateTime.UtcNow.AddMinutes(-5), DateTime.UtcNow.AddMinutes(5));
            Assert.Contains("Fecha de TSA: ", strRet);
        }

        [Fact]
        public void GetTimestamp_throws_when_the_TSA_refuses_the_password()
        {
            // Only that some exception is thrown is checked, not its type.
            Assert.ThrowsAny<Exception>(() => CSignVideoFiles.GetTimestamp(Entorno.TsaUrl, Entorno.TsaUser, "mala", new byte[] { 1, 2, 3 }));
        }

        [Fact]
        public void A_pdf_time_stamped_through_the_bridge_is_reported_by_VerifySignTsa()
        {
            string strPdf = objEnv.Pki.Path("tsa.pdf"), strSigned = objEnv.Pki.Path("tsa-firmado.pdf");
            Pki.EscribirPdf(strPdf, 1);
            // The ITSAClient reaches GetEncodedPKCS7 inside FirmarPdf, which embeds the time-stamp
            // token in the PKCS#7.
            Pki.FirmarPdf(strPdf, strSigned, objEnv.Bueno, new TsaClientCamerFirma(Entorno.TsaUrl, Entorno.TsaUser, Entorno.TsaPassword));
            string strRet = string.Empty;

            RetVerify[] arrRet = new VerifyPdfFiles().VerifySignTsa(strSigned, false, ref strRet);
            Assert.True(arrRet[0].Integro);
            Assert.True(arrRet[0].RespTsa.VerifyTimeStamp);
            Assert.Contains("TSA de pruebas", arrRet[0].RespTsa.IssueTsa);
            // Here the window is built from local time, not UTC as for the video stamp.
            Assert.InRange(arrRet[0].RespTsa.FecTsa, DateTime.Now.AddMinutes(-5), DateTime.Now.AddMinutes(5));
        }
    }
}
