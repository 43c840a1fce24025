using iTextSharp.text;
using iTextSharp.text.pdf;

// METODO ALTERNATIVO PARA INSERTAR TEXTO

namespace SignVideo
{
    /// <summary>
    /// Page event that writes a footer text on each page as it ends.
    /// </summary>
    public class MyPdfPageEventHelpCVS : PdfPageEventHelper
    {
        public string text = string.Empty;

        protected PdfTemplate total;
        protected BaseFont helv;

        public override void OnOpenDocument(PdfWriter writer, Document document)
        {

            // creating a template with a size of 100 by 100 user units

            // (a user unit equals 1 point in this case, since we didn't specify otherwise)

            total = writer.DirectContent.CreateTemplate(100, 100);

            // to avoid that characters touching the bounding box get clipped, it is 
            // recommended to give the template some extra space
            // in this case, this extra space is added to the left and bottom side 
            // (when using negative values) of the bounding box

            total.BoundingBox = new Rectangle(-20, -20, 100, 100);

            // Helvetica is a built-in font, so nothing is embedded (the false flag).
            helv = BaseFont.CreateFont("Helvetica", BaseFont.CP1252, false);

        }

        public override void OnEndPage(PdfWriter writer, Document document)
        {
            PdfContentByte cb = writer.DirectContent;
            cb.SaveState();
            // The baseline is 20 points below the bottom margin.
            float textBase = document.Bottom - 20;
            float textSize = 12;

            // writing a center footer

            cb.BeginText();
            cb.SetFontAndSize(helv, textSize);
            // x = 30 is the centre point of the text, not the page centre.
            cb.ShowTextAligned(PdfContentByte.ALIGN_CENTER, text, 30 , textBase, 0);
            cb.EndText();

            // the template is placed at the left margin plus the text size,
            // on the footer baseline

            cb.AddTemplate(total, document.Left + textSize, textBase);

            cb.RestoreState();

       
        }
    }
}
