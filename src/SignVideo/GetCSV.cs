/*
 * Public facade: GetCSVDoc forwards Key and Message to CGetCSV.GetDocCSV, and InsertaCSV passes
 * the PDF path, text, position and font size to CInsertaTexto.InsertTextOver.
 */
using System.Security.Cryptography.X509Certificates;

namespace SignVideo
{
    public class GetCSV
    {
        public string GetCSVDoc(byte[] Key, byte[] Message)
        {
            return new CGetCSV().GetDocCSV(Key, Message);
        }

        public string InsertaCSV(string FilePdf, string CVS, float x, float y, int TamFont)
        {
            return new CInsertaTexto().InsertTextOver(FilePdf, CVS, x, y, TamFont);
        }
    }
}
