using System;
using SignVideo;

namespace Ejemplo
{
    /// <summary>
    /// Verifica un vídeo firmado (vídeo y firma) o un PDF firmado e imprime el informe.
    /// Uso: Ejemplo.exe video firma  |  Ejemplo.exe acta.pdf
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            string strRet = string.Empty;
            if (args.Length == 2)
            {
                RetVerify objRet = new VerifyVideoFiles().VerifySign(args[0], args[1], false, ref strRet);
                Console.WriteLine(strRet);
                return objRet != null && objRet.Integro ? 0 : 1;
            }
            if (args.Length == 1)
            {
                RetVerify[] arrRet = new VerifyPdfFiles().VerifySignTsa(args[0], false, ref strRet);
                Console.WriteLine(strRet);
                return arrRet.Length > 0 && Array.TrueForAll(arrRet, r => r.Integro) ? 0 : 1;
            }
            Console.WriteLine("Uso: Ejemplo.exe video firma  |  Ejemplo.exe acta.pdf");
            return 2;
        }
    }
}
