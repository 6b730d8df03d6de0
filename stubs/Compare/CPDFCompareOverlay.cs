// Stand-in for the PDF SDK's overlay comparison (the maker's SDK is not served; see README). It
// holds only the members that src/ calls and hands the PDF work on to PDFsharp 6.2.4: each page's
// content is read as operators, recoloured and laid over the other's. Form XObjects inside a page
// keep their own colours, and a page's /Rotate is not followed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using ComPDFKit.PDFDocument;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;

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
        private CPDFDocument _oldDocument;
        private CPDFDocument _newDocument;
        private readonly string _oldPages;
        private readonly string _newPages;
        private byte[] _oldColor = { 255, 0, 0 };
        private byte[] _newColor = { 0, 0, 255 };
        private float _oldStrokeAlpha = 1;
        private float _newStrokeAlpha = 1;
        private float _oldFillAlpha = 1;
        private float _newFillAlpha = 1;
        private bool _noFill;
        private CPDFBlendMode _blendMode = CPDFBlendMode.Normal;
        private CPDFDocument _result;

        public CPDFCompareOverlay(CPDFDocument oldDocument, CPDFDocument newDocument)
            : this(oldDocument, null, newDocument, null)
        {
        }

        /// <summary>
        /// The ranges are 1-based texts such as "1-5"; null takes every page.
        /// </summary>
        public CPDFCompareOverlay(CPDFDocument oldDocument, string oldPages, CPDFDocument newDocument, string newPages)
        {
            _oldDocument = oldDocument;
            _newDocument = newDocument;
            _oldPages = oldPages;
            _newPages = newPages;
        }

        public void SetOldDocumentStrokeColor(byte[] color) => _oldColor = color;
        public void SetNewDocumentStrokeColor(byte[] color) => _newColor = color;
        public void SetOldDocumentStrokeAlpha(float alpha) => _oldStrokeAlpha = alpha;
        public void SetNewDocumentStrokeAlpha(float alpha) => _newStrokeAlpha = alpha;
        public void SetOldDocumentFillAlpha(float alpha) => _oldFillAlpha = alpha;
        public void SetNewDocumentFillAlpha(float alpha) => _newFillAlpha = alpha;
        public void SetNoFill(bool noFill) => _noFill = noFill;
        public void SetBlendMode(CPDFBlendMode mode) => _blendMode = mode;

        /// <summary>
        /// Makes one result page for the i-th page of each range, as large as the larger of the
        /// two: the old page's content in the old colour, and over it the new page's content in
        /// the new colour with the blend mode. A range naming a page the document lacks throws.
        /// </summary>
        public bool Compare()
        {
            List<int> oldPages = Pages(_oldDocument, _oldPages);
            List<int> newPages = Pages(_newDocument, _newPages);
            PdfDocument oldSource = _oldDocument.OpenForImport();
            PdfDocument newSource = _newDocument.OpenForImport();
            _result?.Release();
            _result = CPDFDocument.CreateDocument();
            PdfDocument pdf = _result.Pdf;
            for (int i = 0; i < Math.Max(oldPages.Count, newPages.Count); i++)
            {
                PdfPage oldPage = i < oldPages.Count ? pdf.AddPage(oldSource.Pages[oldPages[i]]) : null;
                PdfPage newPage = i < newPages.Count ? pdf.AddPage(newSource.Pages[newPages[i]]) : null;
                PdfPage page = pdf.AddPage();
                page.Width = XUnit.FromPoint(Math.Max(oldPage?.MediaBox.Width ?? 0, newPage?.MediaBox.Width ?? 0));
                page.Height = XUnit.FromPoint(Math.Max(oldPage?.MediaBox.Height ?? 0, newPage?.MediaBox.Height ?? 0));

                // Both sides are painted in one isolated group, so the new side blends with the
                // old side's content and not with the white page.
                var forms = new PdfDictionary(pdf);
                string content = "";
                if (oldPage != null)
                {
                    forms.Elements.SetReference("/Old", Recolor(oldPage, _oldColor, _oldStrokeAlpha, _oldFillAlpha, CPDFBlendMode.Normal));
                    content += "q /Old Do Q\n";
                }
                if (newPage != null)
                {
                    forms.Elements.SetReference("/New", Recolor(newPage, _newColor, _newStrokeAlpha, _newFillAlpha, _blendMode));
                    content += "q /New Do Q\n";
                }
                var group = new PdfDictionary(pdf);
                group.Elements.SetName("/S", "/Transparency");
                group.Elements.SetBoolean("/I", true);
                group.Elements.SetName("/CS", "/DeviceRGB");
                var resources = new PdfDictionary(pdf);
                resources.Elements["/XObject"] = forms;
                PdfDictionary overlay = Form(pdf, page.MediaBox, Encoding.ASCII.GetBytes(content), resources);
                overlay.Elements["/Group"] = group;
                CPDFDocument.AddResource(page, "/XObject", "/Overlay", overlay);
                page.Contents.ReplaceContent(Operators("q /Overlay Do Q"));

                if (oldPage != null)
                    pdf.Pages.Remove(oldPage);
                if (newPage != null)
                    pdf.Pages.Remove(newPage);
            }
            return true;
        }

        private static List<int> Pages(CPDFDocument document, string range)
        {
            return range == null ? Enumerable.Range(0, document.PageCount).ToList() : PageRanges.Parse(range, 1, document.PageCount);
        }

        /// <summary>
        /// The page's content as a form XObject in which every colour is the given one, strokes
        /// and fills at their alphas in the blend mode; with no-fill, fills and text are not
        /// painted. Images keep their own pixels.
        /// </summary>
        private PdfDictionary Recolor(PdfPage page, byte[] color, float strokeAlpha, float fillAlpha, CPDFBlendMode mode)
        {
            PdfDocument pdf = page.Owner;
            var state = new PdfDictionary(pdf);
            state.Elements.SetName("/Type", "/ExtGState");
            state.Elements.SetReal("/CA", strokeAlpha);
            state.Elements.SetReal("/ca", fillAlpha);
            state.Elements.SetName("/BM", "/" + mode);
            pdf.Internals.AddObject(state);
            CPDFDocument.AddResource(page, "/ExtGState", "/CompareState", state);

            string rgb = string.Join(" ", color.Select(c => (c / 255.0).ToString("0.###", CultureInfo.InvariantCulture)));
            CSequence content = Operators($"/CompareState gs /DeviceRGB CS /DeviceRGB cs {rgb} RG {rgb} rg" + (_noFill ? " 3 Tr" : ""));
            foreach (CObject item in ContentReader.ReadContent(page))
            {
                switch ((item as COperator)?.OpCode.Name)
                {
                    case "CS": case "cs": case "SC": case "SCN": case "sc": case "scn":
                    case "G": case "g": case "RG": case "rg": case "K": case "k":
                        continue;
                    case "gs":
                        // The page's own graphics states would undo the alphas and the blend mode.
                        content.Add(item);
                        content.Add(Operators("/CompareState gs"));
                        continue;
                    case "f": case "F": case "f*":
                        content.Add(_noFill ? Operators("n") : new CSequence { item });
                        continue;
                    case "B": case "B*":
                        content.Add(_noFill ? Operators("S") : new CSequence { item });
                        continue;
                    case "b": case "b*":
                        content.Add(_noFill ? Operators("s") : new CSequence { item });
                        continue;
                    case "sh": case "Tr":
                        if (!_noFill)
                            content.Add(item);
                        continue;
                    default:
                        content.Add(item);
                        continue;
                }
            }
            return Form(pdf, page.MediaBox, content.ToContent(), page.Elements["/Resources"]);
        }

        private static CSequence Operators(string text) => ContentReader.ReadContent(Encoding.ASCII.GetBytes(text));

        /// <summary>
        /// A form XObject over the box, moved so that the box's lower left corner is the origin.
        /// </summary>
        private static PdfDictionary Form(PdfDocument pdf, PdfRectangle box, byte[] content, PdfItem resources)
        {
            var form = new PdfDictionary(pdf);
            form.Elements.SetName("/Type", "/XObject");
            form.Elements.SetName("/Subtype", "/Form");
            form.Elements["/BBox"] = box;
            form.Elements["/Matrix"] = new PdfArray(pdf, new PdfReal(1), new PdfReal(0), new PdfReal(0), new PdfReal(1), new PdfReal(-box.X1), new PdfReal(-box.Y1));
            form.Elements["/Resources"] = resources;
            form.CreateStream(content);
            pdf.Internals.AddObject(form);
            return form;
        }

        public CPDFDocument ComparisonDocument() => _result;

        public void Release()
        {
            _result?.Release();
            _result = null;
            _oldDocument = null;
            _newDocument = null;
        }
    }
}
