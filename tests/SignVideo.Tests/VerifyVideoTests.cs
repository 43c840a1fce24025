/*
 * Checks VerifyVideoFiles on detached CMS signatures over random video bytes: the verdict and
 * report for a good signature, for a video changed after signing and for a missing signature file;
 * trust depending on whether the signer's chain reaches the installed test root; and
 * VerifyTwoSigns, where the second signature covers the video bytes followed by the first
 * signature.
 */
using System;
using System.IO;
using Xunit;

namespace SignVideo.Tests
{
    [Collection("Entorno")]
    public class VerifyVideoTests
    {
        private readonly Entorno objEnv;

        public VerifyVideoTests(Entorno env)
        {
            objEnv = env;
        }

        private byte[] Video()
        {
            // 50000 fresh random bytes per call, so each test signs content different from any
            // other test's.
            byte[] bytVideo = new byte[50000];
            new Random().NextBytes(bytVideo);
            return bytVideo;
        }

        [Fact]
        public void VerifySign_reports_a_good_signature_a_changed_video_and_a_missing_signature()
        {
            byte[] bytVideo = Video();
            string strVideo = objEnv.Escribir("acta.mp4", bytVideo);
            string strSign = objEnv.Escribir("acta.p7s", Pki.FirmarCms(bytVideo, objEnv.Bueno));
            string strRet = string.Empty;

            RetVerify objRet = new VerifyVideoFiles().VerifySign(strVideo, strSign, false, ref strRet);
            Assert.True(objRet.Integro);
            Assert.Equal("Firmante Bueno", objRet.SignedBy);
            Assert.Contains("* Firmado por: Firmante Bueno", strRet);

            // Flipping one bit at offset 100 and rewriting the file breaks the digest while the
            // signature file stays the same.
            bytVideo[100] ^= 1;
            objEnv.Escribir("acta.mp4", bytVideo);
            Assert.False(new VerifyVideoFiles().VerifySign(strVideo, strSign, false, ref strRet).Integro);
            Assert.Contains("Verificación de la firma falló", strRet);

            // A signature path that does not exist makes VerifySign return null and set the report
            // to the error message alone.
            Assert.Null(new VerifyVideoFiles().VerifySign(strVideo, strSign + ".no", false, ref strRet));
            Assert.Equal("Error, Fichero: " + strSign + ".no no existe.", strRet);
        }

        [Fact]
        public void Only_a_signer_whose_chain_ends_in_a_trusted_root_is_trusted()
        {
            byte[] bytVideo = Video();
            string strVideo = objEnv.Escribir("confianza.mp4", bytVideo);
            string strRet = string.Empty;
            Assert.True(new VerifyVideoFiles().VerifySign(strVideo, objEnv.Escribir("confianza.p7s", Pki.FirmarCms(bytVideo, objEnv.Bueno)), false, ref strRet).DeConfianza);
            Assert.Contains("Confianza: True", strRet);

            // The outside signer's signature still matches the video, so only trust fails.
            RetVerify objRet = new VerifyVideoFiles().VerifySign(strVideo, objEnv.Escribir("ajeno.p7s", Pki.FirmarCms(bytVideo, objEnv.Ajeno)), false, ref strRet);
            Assert.True(objRet.Integro);
            Assert.False(objRet.DeConfianza);
            Assert.Contains("Confianza: False", strRet);
        }

        [Fact]
        public void VerifyTwoSigns_checks_the_second_signature_over_video_and_first_signature()
        {
            byte[] bytVideo = Video();
            byte[] bytFirst = Pki.FirmarCms(bytVideo, objEnv.Bueno);
            // The second signed content is the video immediately followed by the first signature's
            // DER bytes, 50000 plus that signature's length.
            byte[] bytBoth = new byte[bytVideo.Length + bytFirst.Length];
            bytVideo.CopyTo(bytBoth, 0);
            bytFirst.CopyTo(bytBoth, bytVideo.Length);
            string strVideo = objEnv.Escribir("dos.mp4", bytVideo);
            string strFirst = objEnv.Escribir("dos1.p7s", bytFirst);
            string strSecond = objEnv.Escribir("dos2.p7s", Pki.FirmarCms(bytBoth, objEnv.Segundo));
            string strRet = string.Empty;

            RetVerify[] arrRet = new VerifyVideoFiles().VerifyTwoSigns(strVideo, strFirst, strSecond, false, ref strRet);
            Assert.True(arrRet[0].Integro && arrRet[1].Integro);
            Assert.Equal("Firmante Bueno", arrRet[0].SignedBy);
            Assert.Equal("Firmante Segundo", arrRet[1].SignedBy);

            // The second signature does not cover the video alone.
            arrRet = new VerifyVideoFiles().VerifyTwoSigns(strVideo, strFirst, strFirst, false, ref strRet);
            Assert.False(arrRet[1].Integro);
        }
    }
}
