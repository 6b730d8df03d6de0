// Stand-in for the PDF SDK's watermark (the maker's SDK is not served; see README). It holds only
// the members that src/ calls and hands the drawing on to PDFsharp 6.2.4.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ComPDFKit.PDFDocument;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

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

    /// <summary>
    /// CreateWatermark paints the watermark on each chosen page from a content stream of its own,
    /// marked with the watermark's number (CPDFDocument.WatermarkKey), so that the document can
    /// count and remove its watermarks without touching the pages' own content.
    /// </summary>
    public class CPDFWatermark
    {
        private CPDFDocument _document;
        private readonly C_Watermark_Type _type;
        private string _text;
        private string _fontName = "Helvetica";
        private float _fontSize = 24;
        private byte[] _color = { 0, 0, 0 };
        private XImage _image;
        private float _scale = 1;
        private float _rotation;
        private byte _opacity = 255;
        private C_Watermark_Horizalign _horizAlign = C_Watermark_Horizalign.C_Watermark_Horizalign_Center;
        private C_Watermark_Vertalign _vertAlign = C_Watermark_Vertalign.C_Watermark_Vertalign_Center;
        private float _horizOffset;
        private float _vertOffset;
        private bool _front = true;
        private bool _fullScreen;
        private float _horizSpacing;
        private float _vertSpacing;
        private string _pages;

        internal CPDFWatermark(CPDFDocument document, C_Watermark_Type type)
        {
            _document = document;
            _type = type;
        }

        public bool IsValid() => _document?.Pdf != null && Enum.IsDefined(_type);
        public void SetText(string text) => _text = text;
        public void SetFontName(string fontName) => _fontName = fontName;
        public void SetFontSize(float fontSize) => _fontSize = fontSize;
        public void SetTextRGBColor(byte[] color) => _color = color;
        public void SetScale(float scale) => _scale = scale;
        public void SetRotation(float rotation) => _rotation = rotation;
        public void SetOpacity(byte opacity) => _opacity = opacity;
        public void SetHorizalign(C_Watermark_Horizalign align) => _horizAlign = align;
        public void SetVertalign(C_Watermark_Vertalign align) => _vertAlign = align;
        public void SetHorizOffset(float offset) => _horizOffset = offset;
        public void SetVertOffset(float offset) => _vertOffset = offset;
        public void SetFront(bool front) => _front = front;
        public void SetFullScreen(bool fullScreen) => _fullScreen = fullScreen;
        public void SetHorizontalSpacing(float spacing) => _horizSpacing = spacing;
        public void SetVerticalSpacing(float spacing) => _vertSpacing = spacing;

        /// <summary>
        /// The 0-based pages to draw on, such as "0-2,4".
        /// </summary>
        public void SetPages(string pages) => _pages = pages;

        /// <summary>
        /// Loads a PNG or JPEG at its own size (a pixel a point); false for a file that is no
        /// such image. The extension and the two sizes are not needed to read it.
        /// </summary>
        public bool SetImage(string imagePath, string extension, int width, int height)
        {
            try
            {
                byte[] head = new byte[4];
                using (FileStream stream = File.OpenRead(imagePath))
                    stream.ReadExactly(head);
                bool png = head.SequenceEqual(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' });
                bool jpeg = head[0] == 0xFF && head[1] == 0xD8;
                if (!png && !jpeg)
                    return false;
                _image?.Dispose();
                _image = XImage.FromFile(imagePath);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Draws the watermark on each chosen page; false when there is nothing to draw or a page
        /// can't be drawn on.
        /// </summary>
        public bool CreateWatermark()
        {
            if (!IsValid())
                return false;
            bool isText = _type == C_Watermark_Type.C_Watermark_Type_Text;
            if (isText ? string.IsNullOrEmpty(_text) : _image == null)
                return false;
            try
            {
                PdfDocument pdf = _document.Pdf;
                List<int> pages = _pages == null ? Enumerable.Range(0, pdf.PageCount).ToList() : PageRanges.Parse(_pages, 0, pdf.PageCount);
                int number = _document.NextWatermarkNumber();
                XFont font = null;
                if (isText)
                {
                    SystemFontResolver.Register();
                    font = new XFont(_fontName, _fontSize * _scale);
                }
                foreach (int index in pages.Distinct())
                    DrawOn(pdf.Pages[index], index, font, number);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// PDFsharp wraps a page's own content in q/Q when it draws on the page, so the watermark
        /// is drawn on a blank page of the same size, whose content becomes a form XObject that a
        /// marked content stream of the page paints.
        /// </summary>
        private void DrawOn(PdfPage page, int pageIndex, XFont font, int number)
        {
            PdfDocument pdf = _document.Pdf;
            double pageWidth = page.Width.Point;
            double pageHeight = page.Height.Point;
            PdfPage canvas = pdf.AddPage();
            canvas.Width = page.Width;
            canvas.Height = page.Height;
            using (XGraphics gfx = XGraphics.FromPdfPage(canvas))
            {
                XSize size = font != null
                    ? gfx.MeasureString(_text, font)
                    : new XSize(_image.PixelWidth * _scale, _image.PixelHeight * _scale);
                if (_fullScreen)
                {
                    // Rows of copies over a square as wide as the page's diagonal, turned about
                    // the page's centre and cut to the page.
                    gfx.IntersectClip(new XRect(0, 0, pageWidth, pageHeight));
                    gfx.RotateAtTransform(-_rotation, new XPoint(pageWidth / 2, pageHeight / 2));
                    double diagonal = Math.Sqrt(pageWidth * pageWidth + pageHeight * pageHeight);
                    double stepX = size.Width + _horizSpacing;
                    double stepY = size.Height + _vertSpacing;
                    for (double y = (pageHeight - diagonal) / 2; y < (pageHeight + diagonal) / 2; y += stepY)
                        for (double x = (pageWidth - diagonal) / 2; x < (pageWidth + diagonal) / 2; x += stepX)
                            DrawCopy(gfx, font, x, y, size);
                }
                else
                {
                    double x = _horizAlign == C_Watermark_Horizalign.C_Watermark_Horizalign_Left ? 0
                        : _horizAlign == C_Watermark_Horizalign.C_Watermark_Horizalign_Right ? pageWidth - size.Width
                        : (pageWidth - size.Width) / 2;
                    double y = _vertAlign == C_Watermark_Vertalign.C_Watermark_Vertalign_Top ? 0
                        : _vertAlign == C_Watermark_Vertalign.C_Watermark_Vertalign_Bottom ? pageHeight - size.Height
                        : (pageHeight - size.Height) / 2;
                    // Offsets follow PDF space: a positive vertical offset moves the copy up.
                    x += _horizOffset;
                    y -= _vertOffset;
                    gfx.RotateAtTransform(-_rotation, new XPoint(x + size.Width / 2, y + size.Height / 2));
                    DrawCopy(gfx, font, x, y, size);
                }
            }
            pdf.Pages.Remove(canvas);

            var form = (PdfDictionary)((PdfReference)canvas.Contents.Elements[0]).Value;
            if (font == null)
                SetImageOpacity(canvas, form, number);
            else
                SetActualText(form);
            form.Elements.SetName("/Type", "/XObject");
            form.Elements.SetName("/Subtype", "/Form");
            form.Elements["/BBox"] = new PdfRectangle(new XRect(0, 0, pageWidth, pageHeight));
            form.Elements["/Resources"] = canvas.Elements["/Resources"];

            string name = "/Watermark" + number + "_" + pageIndex;
            CPDFDocument.AddResource(page, "/XObject", name, form);
            var mark = new PdfDictionary(pdf);
            mark.CreateStream(Encoding.ASCII.GetBytes("q " + name + " Do Q\n"));
            mark.Elements.SetInteger(CPDFDocument.WatermarkKey, number);
            pdf.Internals.AddObject(mark);
            if (_front)
                page.Contents.Elements.Add(mark.Reference);
            else
                page.Contents.Elements.Insert(0, mark.Reference);
        }

        /// <summary>
        /// Turned text is drawn glyph by glyph, so each copy is marked with its text as the
        /// actual text, which text extraction reads in its place.
        /// </summary>
        private void SetActualText(PdfDictionary stream)
        {
            string actualText = "/Span <</ActualText <FEFF" + Convert.ToHexString(Encoding.BigEndianUnicode.GetBytes(_text)) + ">>> BDC\n";
            string content = Encoding.Latin1.GetString(stream.Stream.Value);
            content = Regex.Replace(content, "^BT$", actualText + "BT", RegexOptions.Multiline);
            content = Regex.Replace(content, "^ET$", "ET\nEMC", RegexOptions.Multiline);
            stream.Stream.Value = Encoding.Latin1.GetBytes(content);
        }

        private void DrawCopy(XGraphics gfx, XFont font, double x, double y, XSize size)
        {
            if (font != null)
                gfx.DrawString(_text, font, new XSolidBrush(XColor.FromArgb(_opacity, _color[0], _color[1], _color[2])), x, y, XStringFormats.TopLeft);
            else
                gfx.DrawImage(_image, x, y, size.Width, size.Height);
        }

        /// <summary>
        /// PDFsharp draws images fully opaque, so the watermark's stream takes a graphics state
        /// of its own that sets the opacity.
        /// </summary>
        private void SetImageOpacity(PdfPage page, PdfDictionary stream, int number)
        {
            PdfDocument pdf = _document.Pdf;
            var state = new PdfDictionary(pdf);
            state.Elements.SetName("/Type", "/ExtGState");
            state.Elements.SetReal("/ca", _opacity / 255.0);
            state.Elements.SetReal("/CA", _opacity / 255.0);
            pdf.Internals.AddObject(state);
            string name = "/Watermark" + number;
            CPDFDocument.AddResource(page, "/ExtGState", name, state);
            // PDFsharp sets its own opaque graphics states as it draws, so the opacity follows each.
            string content = Regex.Replace(Encoding.Latin1.GetString(stream.Stream.Value), @"/\S+ gs\b", match => match.Value + " " + name + " gs");
            stream.Stream.Value = Encoding.Latin1.GetBytes("q " + name + " gs\n" + content + "\nQ\n");
        }

        public void Release()
        {
            _image?.Dispose();
            _image = null;
            _document = null;
        }
    }
}
