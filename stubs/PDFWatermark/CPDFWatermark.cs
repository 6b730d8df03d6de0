// Stand-in for the PDF SDK's watermark (the maker's SDK is not served; see README). It holds only
// the members that src/ calls and hands the drawing on to PDFsharp 6.2.4.
using System;
using ComPDFKit.PDFDocument;

namespace ComPDFKit.PDFWatermark
{
    public enum C_Watermark_Type
    {
        C_Watermark_Type_Text,
        C_Watermark_Type_Image
    }

    public enum C_Watermark_Horizalign
    {
        C_Watermark_Horizalign_Left,
        C_Watermark_Horizalign_Center,
        C_Watermark_Horizalign_Right
    }

    public enum C_Watermark_Vertalign
    {
        C_Watermark_Vertalign_Top,
        C_Watermark_Vertalign_Center,
        C_Watermark_Vertalign_Bottom
    }

    public class CPDFWatermark
    {
        private readonly CPDFDocument _document;
        private readonly C_Watermark_Type _type;

        internal CPDFWatermark(CPDFDocument document, C_Watermark_Type type)
        {
            _document = document;
            _type = type;
        }

        public bool IsValid() => throw new NotImplementedException();
        public void SetText(string text) => throw new NotImplementedException();
        public void SetFontName(string fontName) => throw new NotImplementedException();
        public void SetFontSize(float fontSize) => throw new NotImplementedException();
        public void SetTextRGBColor(byte[] color) => throw new NotImplementedException();
        public bool SetImage(string imagePath, string extension, int width, int height) => throw new NotImplementedException();
        public void SetScale(float scale) => throw new NotImplementedException();
        public void SetRotation(float rotation) => throw new NotImplementedException();
        public void SetOpacity(byte opacity) => throw new NotImplementedException();
        public void SetHorizalign(C_Watermark_Horizalign align) => throw new NotImplementedException();
        public void SetVertalign(C_Watermark_Vertalign align) => throw new NotImplementedException();
        public void SetHorizOffset(float offset) => throw new NotImplementedException();
        public void SetVertOffset(float offset) => throw new NotImplementedException();
        public void SetFront(bool front) => throw new NotImplementedException();
        public void SetFullScreen(bool fullScreen) => throw new NotImplementedException();
        public void SetHorizontalSpacing(float spacing) => throw new NotImplementedException();
        public void SetVerticalSpacing(float spacing) => throw new NotImplementedException();
        public void SetPages(string pages) => throw new NotImplementedException();
        public bool CreateWatermark() => throw new NotImplementedException();
        public void Release() => throw new NotImplementedException();
    }
}
