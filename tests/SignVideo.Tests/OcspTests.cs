/*
 * Checks that the OCSP-aware verify calls for videos and PDFs fill the RetVerify revocation fields
 * from the responder: good and revoked signers, a responder answering with another key, a signer
 * whose CA is not installed, two chained video signatures and a missing trust list. Most tests go
 * through Verificar, which signs a zero-filled video with the test PKI and verifies it against a
 * given URL. One test instead checks issuer lookup for a subordinate CA by placing that CA in the
 * current user's intermediate store.
 */
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace SignVideo.Tests
{
    /// <summary>The verify calls that take an OCSP URL ask that responder (OpenSSL's).</summary>
    [Collection("Entorno")]
    public class OcspTests
    {
        private readonly Entorno objEnv;

        public OcspTests(Entorno env)
        {
            objEnv = env;
        }

        /// <summary>
        /// Signs 2000 zero bytes with a detached CMS signature from the given signer, writes both
        /// files through the environment and returns whatever VerifySignOcsp returns, null
        /// included.
        /// </summary>
        private RetVerify Verificar(Firmante f, string strUrl, ref string strRet)
        {
            byte[] bytVideo = new byte[2000];
            string strVideo = objEnv.Escribir("ocsp.mp4", bytVideo);
            string strSign = objEnv.Escribir("ocsp.p7s", Pki.FirmarCms(bytVideo, f));
            return new VerifyVideoFiles().VerifySignOcsp(strVideo, strSign, strUrl, false, ref strRet);
        }

        [Fact]
        public void VerifySignOcsp_gets_the_state_from_the_responder()
        {
            string strRet = string.Empty;
            RetVerify objRet = Verificar(objEnv.Bueno, Entorno.OcspUrl, ref strRet);
            Assert.True(objRet.Integro);
            Assert.Equal(OCSPStatus.Good, objRet.EstadoRevocacion);
            Assert.Contains("El certificado es válido", objRet.DesripRevocacion);
            Assert.Equal(OCSPStatus.Revoked, Verificar(objEnv.Revocado, Entorno.OcspUrl, ref strRet).EstadoRevocacion);
        }

        [Fact]
        public void A_response_signed_by_another_key_is_invalid()
        {
            string strRet = string.Empty;
            RetVerify objRet = Verificar(objEnv.Bueno, Entorno.OcspFalsoUrl, ref strRet);
            Assert.Equal(OCSPStatus.Invalid, objRet.EstadoRevocacion);
            Assert.Contains("La firma de la respuesta OCSP no es válida", objRet.DesripRevocacion);
        }

        [Fact]
        public void A_signer_whose_CA_is_not_installed_is_untrusted_and_invalid()
        {
            string strRet = string.Empty;
            // The outside signer's issuer is not available to the verifier, so both trust and the
            // revocation check fail.
            RetVerify objRet = Verificar(objEnv.Ajeno, Entorno.OcspUrl, ref strRet);
            Assert.False(objRet.DeConfianza);
            Assert.Equal(OCSPStatus.Invalid, objRet.EstadoRevocacion);
            Assert.Contains("No se encuentra el certificado del emisor", objRet.DesripRevocacion);
        }

        [Fact]
        public void The_issuer_of_a_certificate_from_a_subordinate_CA_is_that_CA()
        {
            Firmante objSub = objEnv.Pki.Emitir("CA Subordinada", objEnv.Pki.Ca, System.DateTime.UtcNow.AddDays(-1), System.DateTime.UtcNow.AddDays(30));
            Firmante objHoja = objEnv.Pki.Emitir("Firmante Subordinado", objSub, System.DateTime.UtcNow.AddDays(-1), System.DateTime.UtcNow.AddDays(30));
            // The BouncyCastle certificate is re-encoded as a platform X509Certificate2 so it can
            // be added to the CurrentUser CertificateAuthority store, giving GetSubordinatedCert
            // the subordinate CA to find.
            X509Certificate2 objSubStore = new X509Certificate2(objSub.Cert.GetEncoded());
            X509Store objStore = new X509Store(StoreName.CertificateAuthority, StoreLocation.CurrentUser);
            objStore.Open(OpenFlags.ReadWrite);
            objStore.Add(objSubStore);
            try
            {
                Assert.Equal(objSub.Cert.SubjectDN, new CertTools().GetSubordinatedCert(objHoja.Cert).SubjectDN);
            }
            finally
            {
                // Removing it in finally keeps the user's store unchanged even when the assertion
                // fails, so later tests do not see this CA.
                objStore.Remove(objSubStore);
                objStore.Close();
            }
        }

        [Fact]
        public void VerifyTwoSignOcsp_gets_the_state_of_both_signatures()
        {
            byte[] bytVideo = new byte[2000];
            byte[] bytFirst = Pki.FirmarCms(bytVideo, objEnv.Bueno);
            // The video is all zeros, so only the first signature needs copying: the
            // zero-initialised front of the array already equals the video.
            byte[] bytBoth = new byte[bytVideo.Length + bytFirst.Length];
            bytFirst.CopyTo(bytBoth, bytVideo.Length);
            string strRet = string.Empty;
            // The second signature, by the revoked signer, covers video plus first signature, so
            // index 0 should read Good and index 1 Revoked.
            RetVerify[] arrRet = new VerifyVideoFiles().VerifyTwoSignOcsp(objEnv.Escribir("ocsp2.mp4", bytVideo), objEnv.Escribir("ocsp2-1.p7s", bytFirst),
                objEnv.Escribir("ocsp2-2.p7s", Pki.FirmarCms(bytBoth, objEnv.Revocado)), Entorno.OcspUrl, false, ref strRet);
            Assert.True(arrRet[0].Integro && arrRet[1].Integro);
            Assert.Equal(OCSPStatus.Good, arrRet[0].EstadoRevocacion);
            Assert.Equal(OCSPStatus.Revoked, arrRet[1].EstadoRevocacion);
        }

        [Fact]
        public void Without_TrustList_the_call_gives_null_and_its_message()
        {
            // TrustList.dat is looked for beside the assembly holding VerifyVideoFiles; CodeBase
            // gives that assembly's URI and LocalPath turns it into a file path.
            string strTrust = Path.Combine(Path.GetDirectoryName(new System.Uri(typeof(VerifyVideoFiles).Assembly.CodeBase).LocalPath), "TrustList.dat");
            // Moved rather than deleted so the finally block can put it back for the other tests
            // in the collection.
            File.Move(strTrust, strTrust + ".aparte");
            try
            {
                string strRet = string.Empty;
                Assert.Null(Verificar(objEnv.Bueno, Entorno.OcspUrl, ref strRet));
                Assert.StartsWith("Error, Fichero: ", strRet);
                Assert.EndsWith("TrustList.dat no existe.", strRet);
            }
            finally
            {
                File.Move(strTrust + ".aparte", strTrust);
            }
        }

        [Fact]
        public void A_pdf_verified_with_the_OCSP_URL_gets_its_state()
        {
            string strPdf = objEnv.Pki.Path("ocsp.pdf"), strSigned = objEnv.Pki.Path("ocsp-firmado.pdf");
            Pki.EscribirPdf(strPdf, 1);
            Pki.FirmarPdf(strPdf, strSigned, objEnv.Revocado, null);
            string strRet = string.Empty;
            // The PDF holds a single signature, so index 0 is the revoked signer's in both calls,
            // whatever order each returns.
            Assert.Equal(OCSPStatus.Revoked, new VerifyPdfFiles().VerifySign(strSigned, Entorno.OcspUrl, false, ref strRet)[0].EstadoRevocacion);
            Assert.Equal(OCSPStatus.Revoked, new VerifyPdfFiles().VerifySignTsa(strSigned, Entorno.OcspUrl, false, ref strRet)[0].EstadoRevocacion);
        }
    }
}
