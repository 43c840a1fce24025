// Stand-in for iTextSharp 5.2's OcspClientBouncyCastle (parameterless, GetEncoded with the
// certificates and URL), handed on to the port's class of that name.
using Org.BouncyCastle.X509;

namespace iTextSharp5Bridge
{
    public class OcspClientBouncyCastle
    {
        public byte[] GetEncoded(X509Certificate checkCert, X509Certificate rootCert, string url)
        {
            return new iTextSharp.text.pdf.OcspClientBouncyCastle(checkCert, rootCert, url).GetEncoded();
        }
    }
}
