/*
 * Splits the arguments into paths and two switches, then verifies a video with its detached
 * signature (two paths) or a signed PDF (one path), using the OCSP overload when a responder URL
 * was given. It prints the report from strRet and, when a revocation check was requested, each
 * signer's state. The exit code is 0 only when at least one result came back and every result is
 * non-null and Integro, 1 otherwise, and 2 for a wrong number of paths.
 */
using System;
using System.Collections.Generic;
using SignVideo;

namespace Ejemplo
{
    /// <summary>
    /// Verifica un vídeo firmado (vídeo y firma) o un PDF firmado e imprime el informe.
    /// Uso: Ejemplo.exe (video firma | acta.pdf) [--sara] [--ocsp URL]
    /// --sara consulta el certificado a @firma (bWithRedSara); --ocsp pregunta al respondedor OCSP.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            List<string> lstFiles = new List<string>();
            bool bWithRedSara = false;
            string strOcspUrl = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--sara")
                {
                    bWithRedSara = true;
                }
                else if (args[i] == "--ocsp" && i + 1 < args.Length)
                {
                    // If "--ocsp" is the last argument, it fails the bounds test and is taken as a
                    // path, so "acta.pdf --ocsp" gives two paths and is verified as a video and
                    // its signature.
                    strOcspUrl = args[++i];
                }
                else
                {
                    lstFiles.Add(args[i]);
                }
            }

            string strRet = string.Empty;
            RetVerify[] arrRet;
            if (lstFiles.Count == 2)
            {
                VerifyVideoFiles objVideo = new VerifyVideoFiles();
                // The single video result is wrapped in an array so the printing and exit code
                // below treat both inputs alike.
                arrRet = new[] { strOcspUrl == null ? objVideo.VerifySign(lstFiles[0], lstFiles[1], bWithRedSara, ref strRet)
                    : objVideo.VerifySignOcsp(lstFiles[0], lstFiles[1], strOcspUrl, bWithRedSara, ref strRet) };
            }
            else if (lstFiles.Count == 1)
            {
                VerifyPdfFiles objPdf = new VerifyPdfFiles();
                arrRet = strOcspUrl == null ? objPdf.VerifySignTsa(lstFiles[0], bWithRedSara, ref strRet)
                    : objPdf.VerifySignTsa(lstFiles[0], strOcspUrl, bWithRedSara, ref strRet);
            }
            else
            {
                Console.WriteLine("Uso: Ejemplo.exe (video firma | acta.pdf) [--sara] [--ocsp URL]");
                return 2;
            }

            Console.WriteLine(strRet);
            foreach (RetVerify objRet in arrRet)
            {
                // Null entries are skipped, and no state is printed unless --sara or --ocsp asked
                // for one.
                if (objRet != null && (bWithRedSara || strOcspUrl != null))
                {
                    Console.WriteLine("Estado de revocación de " + objRet.SignedBy + ": " + objRet.EstadoRevocacion + "\r\n" + objRet.DesripRevocacion);
                }
            }
            // An empty result array, such as a PDF whose verification returns no entries, exits
            // with 1.
            return arrRet.Length > 0 && Array.TrueForAll(arrRet, r => r != null && r.Integro) ? 0 : 1;
        }
    }
}
