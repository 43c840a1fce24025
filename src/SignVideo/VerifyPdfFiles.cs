/*
 * Public verification entry points that forward to a new CVerifyPdfFiles on each call; VerifySign
 * maps to VerifySignPKCS7, and both names have an overload that takes OcspUrl. Each returns an
 * array of RetVerify and reports messages through Ret.
 */
namespace SignVideo
{
    public class VerifyPdfFiles
    {
        public RetVerify[] VerifySignTsa(string PdfFileName,bool bWithRedSara, ref string Ret)
        {
            return new CVerifyPdfFiles().VerifySignTsa(PdfFileName, bWithRedSara, ref Ret);
        }
        public RetVerify[] VerifySignTsa(string PdfFileName, string OcspUrl, bool bWithRedSara, ref string Ret)
        {
            return new CVerifyPdfFiles().VerifySignTsa(PdfFileName, OcspUrl, bWithRedSara, ref Ret);
        }
        public RetVerify[] VerifySign(string PdfFileName, string OcspUrl, bool bWithRedSara, ref string Ret)
        {
            return new CVerifyPdfFiles().VerifySignPKCS7(PdfFileName, OcspUrl, bWithRedSara, ref Ret);
        }
        public RetVerify[] VerifySign(string PdfFileName, bool bWithRedSara, ref string Ret)
        {
            return new CVerifyPdfFiles().VerifySignPKCS7(PdfFileName, bWithRedSara,ref Ret);
        }

    }
}
