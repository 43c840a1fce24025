/*
 * Public PDF signing entry points; each one creates a new CSignPdfFiles and passes every argument
 * through unchanged, so the result and Ret come straight from it.
 */
namespace SignVideo
{
    public class SignPdfFiles
    {
        
        //  New Versions 
        public bool SignPdf(string PathFileToSign, string PathFilePfx, string Password, string OutputPath, string FileNameOfSign, bool bUnicaFirma, bool bWithRedSara, ref string Ret)
        {

            // bUnicaFirma becomes bCloseSign: true rewrites the document under a single signature,
            // while false appends so that further signatures can follow.
            return new CSignPdfFiles().SignPdfPKCS7(PathFileToSign, PathFilePfx, Password, OutputPath, FileNameOfSign, bUnicaFirma, bWithRedSara, ref Ret);
        }

        public bool TsaAndSignPdf(string TsaUrl, string TsaUsr, string TsaPass, string PathFileToSign, string PathFilePfx, string Password, string OutputPath, string FileNameOfSign, bool bUnicaFirma, bool bWithRedSara, ref string Ret)
        {
            return new CSignPdfFiles().TsaAndSignPKCS7(TsaUrl, TsaUsr, TsaPass, PathFileToSign, PathFilePfx, Password, OutputPath, FileNameOfSign, bUnicaFirma, bWithRedSara, ref Ret);
        }
        
        /// <summary>
        /// The extra OcspUrl replaces the responder URL that the other overload reads from the
        /// certificates.
        /// </summary>
        public bool TsaAndSignPdf(string TsaUrl, string TsaUsr, string TsaPass, string OcspUrl, string PathFileToSign, string PathFilePfx, string Password, string OutputPath, string FileNameOfSign, bool bUnicaFirma, bool bWithRedSara, ref string Ret)
        {
            return new CSignPdfFiles().TsaAndSignPKCS7(TsaUrl, TsaUsr, TsaPass, OcspUrl, PathFileToSign, PathFilePfx, Password, OutputPath, FileNameOfSign, bUnicaFirma, bWithRedSara, ref Ret);
        }
    }
}
