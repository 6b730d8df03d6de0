// Stand-in for the PDF SDK's document class (the maker's SDK is not served; see README). It holds
// only the members that src/ calls and hands the PDF work on to PDFsharp 6.2.4.
using System;
using System.IO;
using System.Linq;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace ComPDFKit.PDFDocument
{
    public partial class CPDFDocument
    {
        internal PdfDocument Pdf { get; private set; }

        // The bytes the document was opened from. PDFsharp copies pages only out of a document
        // opened for import, so each import reads them afresh in that mode.
        private readonly byte[] _source;

        private CPDFDocument(PdfDocument pdf, byte[] source)
        {
            Pdf = pdf;
            _source = source;
        }

        public static CPDFDocument CreateDocument()
        {
            return new CPDFDocument(new PdfDocument(), null);
        }

        /// <summary>
        /// Opens a PDF file for editing; null when the file is no readable PDF.
        /// </summary>
        public static CPDFDocument Open(string path)
        {
            try
            {
                byte[] bytes = File.ReadAllBytes(path);
                return new CPDFDocument(PdfReader.Open(new MemoryStream(bytes), PdfDocumentOpenMode.Modify), bytes);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public int PageCount => Pdf.PageCount;

        internal PdfDocument OpenForImport()
        {
            if (_source == null)
                throw new InvalidOperationException("Pages can only be imported from a document opened from a file");
            return PdfReader.Open(new MemoryStream(_source), PdfDocumentOpenMode.Import);
        }

        /// <summary>
        /// Copies the 1-based pages of range ("3" or "2-5") of source, in order, before the
        /// 0-based index.
        /// </summary>
        public bool ImportPagesAtIndex(CPDFDocument source, string range, int index)
        {
            var pages = PageRanges.Parse(range, 1, source.PageCount);
            PdfDocument imported = source.OpenForImport();
            foreach (int page in pages)
                Pdf.Pages.Insert(index++, imported.Pages[page]);
            return true;
        }

        /// <summary>
        /// Removes the pages at the 0-based indices; an index given twice removes one page.
        /// </summary>
        public bool RemovePages(int[] pageIndices)
        {
            foreach (int index in pageIndices.Distinct().OrderByDescending(i => i))
                Pdf.Pages.RemoveAt(index);
            return true;
        }

        /// <summary>
        /// Turns the page by angle, added to the rotation it already has.
        /// </summary>
        public bool RotatePage(int pageIndex, int angle)
        {
            PdfPage page = Pdf.Pages[pageIndex];
            page.Rotate = ((page.Rotate + angle) % 360 + 360) % 360;
            return true;
        }

        /// <summary>
        /// Inserts a new page of width x height points at the 0-based index, the PNG or JPEG
        /// image stretched to fill it.
        /// </summary>
        public bool InsertPage(int pageIndex, double width, double height, string imagePath)
        {
            PdfPage page = Pdf.InsertPage(pageIndex);
            page.Width = XUnit.FromPoint(width);
            page.Height = XUnit.FromPoint(height);
            if (!string.IsNullOrEmpty(imagePath))
            {
                using XImage image = XImage.FromFile(imagePath);
                using XGraphics gfx = XGraphics.FromPdfPage(page);
                gfx.DrawImage(image, 0, 0, width, height);
            }
            return true;
        }

        /// <summary>
        /// Writes the document; false when it can't be written.
        /// </summary>
        public bool WriteToFilePath(string filePath)
        {
            try
            {
                Pdf.Save(filePath);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Names a resource of the kind ("/XObject", "/ExtGState") in the page's resources.
        /// </summary>
        internal static void AddResource(PdfPage page, string kind, string name, PdfDictionary resource)
        {
            PdfDictionary resources = page.Resources.Elements.GetDictionary(kind);
            if (resources == null)
            {
                resources = new PdfDictionary(page.Owner);
                page.Resources.Elements[kind] = resources;
            }
            resources.Elements.SetReference(name, resource);
        }

        public void Release()
        {
            Pdf?.Dispose();
            Pdf = null;
        }
    }
}
