// Stand-in for iTextSharp 5.2's PdfPKCS7: the members the code calls, each handed on to the
// PdfPkcs7 of iTextSharp.LGPLv2.Core.
using System;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;

namespace iTextSharp.text.pdf
{
    public class PdfPKCS7
    {
        private readonly PdfPkcs7 objPkcs7;

        private PdfPKCS7(PdfPkcs7 objPort)
        {
            objPkcs7 = objPort;
        }

        public PdfPKCS7(ICipherParameters privKey, X509Certificate[] certChain, object[] crlList, string hashAlgorithm, bool hasRSAdata)
            : this(new PdfPkcs7(privKey, certChain, crlList, hashAlgorithm, hasRSAdata))
        {
        }

        public static implicit operator PdfPKCS7(PdfPkcs7 objPort)
        {
            return objPort == null ? null : new PdfPKCS7(objPort);
        }

        public static string GetOCSPURL(X509Certificate certificate)
        {
            return PdfPkcs7.GetOcspurl(certificate);
        }

        public byte[] GetAuthenticatedAttributeBytes(byte[] secondDigest, DateTime signingTime, byte[] ocsp)
        {
            return PdfPkcs7.GetAuthenticatedAttributeBytes(secondDigest, signingTime, ocsp);
        }

        public void Update(byte[] buf, int off, int len)
        {
            objPkcs7.Update(buf, off, len);
        }

        public byte[] GetEncodedPKCS7(byte[] secondDigest, DateTime signingTime, ITSAClient tsaClient, byte[] ocsp)
        {
            return objPkcs7.GetEncodedPkcs7(secondDigest, signingTime, tsaClient == null ? null : new TsaClientAdapter(tsaClient), ocsp);
        }

        public DateTime SignDate => objPkcs7.SignDate;
        public X509Certificate[] SignCertificateChain => objPkcs7.SignCertificateChain;
        public X509Certificate SigningCertificate => objPkcs7.SigningCertificate;
        public X509Certificate[] Certificates => objPkcs7.Certificates;
        public TimeStampToken TimeStampToken => objPkcs7.TimeStampToken;
        public DateTime TimeStampDate => objPkcs7.TimeStampDate;

        // The port verifies no document time-stamp signature, so none it returns is one.
        public bool IsTsp => false;

        public bool Verify()
        {
            return objPkcs7.Verify();
        }

        public bool VerifyTimestampImprint()
        {
            return objPkcs7.VerifyTimestampImprint();
        }

        private class TsaClientAdapter : ITsaClient
        {
            private readonly ITSAClient objClient;

            public TsaClientAdapter(ITSAClient client)
            {
                objClient = client;
            }

            public int GetTokenSizeEstimate()
            {
                return objClient.GetTokenSizeEstimate();
            }

            public byte[] GetTimeStampToken(PdfPkcs7 caller, byte[] imprint)
            {
                return objClient.GetTimeStampToken(imprint);
            }
        }
    }
}
