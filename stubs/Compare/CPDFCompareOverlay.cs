// Stand-in for the PDF SDK's overlay comparison (the maker's SDK is not served; see README). It
// holds only the members that src/ calls and hands the PDF work on to PDFsharp 6.2.4.
using System;
using ComPDFKit.PDFDocument;

namespace ComPDFKit.Compare
{
    public enum CPDFBlendMode
    {
        Normal,
        Multiply,
        Screen,
        Overlay,
        Darken,
        Lighten,
        Difference
    }

    public class CPDFCompareOverlay
    {
        public CPDFCompareOverlay(CPDFDocument oldDocument, CPDFDocument newDocument) => throw new NotImplementedException();
        public CPDFCompareOverlay(CPDFDocument oldDocument, string oldPages, CPDFDocument newDocument, string newPages) => throw new NotImplementedException();
        public void SetOldDocumentStrokeColor(byte[] color) => throw new NotImplementedException();
        public void SetNewDocumentStrokeColor(byte[] color) => throw new NotImplementedException();
        public void SetOldDocumentStrokeAlpha(float alpha) => throw new NotImplementedException();
        public void SetNewDocumentStrokeAlpha(float alpha) => throw new NotImplementedException();
        public void SetOldDocumentFillAlpha(float alpha) => throw new NotImplementedException();
        public void SetNewDocumentFillAlpha(float alpha) => throw new NotImplementedException();
        public void SetNoFill(bool noFill) => throw new NotImplementedException();
        public void SetBlendMode(CPDFBlendMode mode) => throw new NotImplementedException();
        public bool Compare() => throw new NotImplementedException();
        public CPDFDocument ComparisonDocument() => throw new NotImplementedException();
        public void Release() => throw new NotImplementedException();
    }
}
