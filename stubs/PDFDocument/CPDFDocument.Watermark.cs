// Stand-in for the PDF SDK (see README): the document's watermarks.
using System;
using ComPDFKit.PDFWatermark;

namespace ComPDFKit.PDFDocument
{
    public partial class CPDFDocument
    {
        public CPDFWatermark InitWatermark(C_Watermark_Type type) => throw new NotImplementedException();
        public int GetWatermarkCount() => throw new NotImplementedException();
        public bool DeleteWatermarks() => throw new NotImplementedException();
    }
}
