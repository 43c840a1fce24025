using System;
using System.IO;
using iTextSharp.text;
using iTextSharp.text.pdf;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;

namespace SignVideo
{
    /// <summary>
    /// Stamps the same text onto every page of a PDF, replacing the file in place.
    /// </summary>
    class CInsertaTexto
    {
        public string InsertTextOver(string inFileName, string strTexto, float posX, float posY, int nTam)
        {
            string strRet = string.Empty;
            // Returns an empty string on success and an error text otherwise; it does not throw
            // for licence failures.
            if (new CCheckLicense().IsSerialNumberCorrect(ref strRet) < 0)
            {
                strRet = strRet + "  -  Error: Número de serie de la licencia incorrecto. Consulte con Zentrix.";
                return strRet;
            }
            

            string strPath = Path.GetDirectoryName(Path.GetFullPath(inFileName)); // D:\CONSULTA
            string strFichero = Path.GetFileName(inFileName);                   // ADT_68330E668C6B11DFA32D0BDCD9378D61.pdf

            PdfReader reader = null;
            FileStream os = null;
            PdfStamper stamper = null;
            Document docu = null;
            bool bBorrado = false;

            try
            {
                //  COPIAMOS EL DOCUMENTO ESPECIFICADO COMO PARAMETRO 
                File.Copy(inFileName, strPath + "\\00" + strFichero);

                //  ELIMINAMOS EL DOCUMENTO ESPECIFICADO COMO PARAMETRO
                File.Delete(inFileName);
                bBorrado = true;

                // CREAMOS EL PDFREADER APARTIR DE EL DOCUMENTO PDF COPIADO ANTERIORMENTE.
                reader = new PdfReader(strPath + "\\00" + strFichero);

                //CREAMOS EL DOCUMENTO PDF QUE CONTENDRA LAS SIGUIENTE MODIFICACIONES 
                docu = new Document();


                // CREAMOS EL FILE STREAM PARA GENERAR EL DOCUMENTO MODIFICADO DE SALIDA
                os = new FileStream(inFileName, FileMode.CreateNew, FileAccess.Write);

                // CREAMOS EL PDFWRITER PARA ESCRIBIR EN EL DOCUMENTO DE SALIDA
                stamper = new PdfStamper(reader, os);

                BaseFont baseFont = BaseFont.CreateFont();
                PdfGState gs = new PdfGState();

                // INSERTAMOS ANOTACIONES Y/O TEXTOS EN LAS PAGINAS

                int j = reader.NumberOfPages;

                for (int pageNumber = 1; pageNumber <= j; ++pageNumber)
                {
                    PdfContentByte over = stamper.GetOverContent(pageNumber);

                    over.BeginText();
                    WriteTextToDocument(baseFont, posX, posY, nTam, over,gs, strTexto);
                    over.EndText();                    

                }
            }

            catch (Exception ex)
            {

                strRet = "InsertTextOver  -  Error: " + ex.Message;
                
                
            }
            finally
            {
                
                // CERRAMOS LOS DOCUMENTOS

                // The stamper must be closed before the stream, so the finished PDF is flushed
                // into it, and before the reader, which it still reads from.
                try
                {
                    if (stamper != null) stamper.Close();
                }
                catch (Exception ex)
                {
                    strRet = "InsertTextOver  -  Error: " + ex.Message;
                }
                if (reader != null) reader.Close();
                if (os != null) os.Close();
                if (docu != null) docu.Close();

                //  SI HUBO ERROR, RESTAURAMOS EL DOCUMENTO ORIGEN DESDE LA COPIA
                if (bBorrado && strRet.Length > 0)
                {
                    File.Delete(inFileName);
                    File.Move(strPath + "\\00" + strFichero, inFileName);
                }

                //  ELIMINAMOS EL DOCUMENTO ORIGEN
                File.Delete(strPath + "\\00" + strFichero);
            }

                return strRet;
        }

        /// <summary>
        /// Writes at Xpos,Ypos in points with no rotation; the graphics state gs is not applied.
        /// </summary>
        private static void WriteTextToDocument(BaseFont bf,
                                                float Xpos, float Ypos, int nFontSize,
                                                PdfContentByte over, PdfGState gs, string texto)
        {
            over.SetFontAndSize(bf, nFontSize);
            over.ShowTextAligned(Element.ALIGN_LEFT, texto, Xpos, Ypos, 0);
        }
    }
}
