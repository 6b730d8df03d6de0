// Part of the stand-in for the PDF SDK that src/ imports (see README): PDFsharp draws text only
// through a font resolver, so this one serves the machine's TrueType fonts.
using System;
using System.IO;
using System.Linq;
using PdfSharp.Fonts;

namespace ComPDFKit
{
    /// <summary>
    /// Finds a font file named like the family ("DejaVu Serif" gives DejaVuSerif.ttf); a family
    /// the machine lacks, such as Helvetica on Linux, falls back to DejaVu Sans.
    /// </summary>
    internal class SystemFontResolver : IFontResolver
    {
        private static readonly object Lock = new object();
        private readonly string[] _files;

        private SystemFontResolver()
        {
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
            if (!Directory.Exists(folder))
                folder = "/usr/share/fonts";
            _files = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.ttf", SearchOption.AllDirectories) : new string[0];
        }

        internal static void Register()
        {
            lock (Lock)
            {
                if (GlobalFontSettings.FontResolver == null)
                    GlobalFontSettings.FontResolver = new SystemFontResolver();
            }
        }

        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
        {
            string file = Find(familyName.Replace(" ", "")) ?? Find("DejaVuSans") ?? _files.FirstOrDefault();
            return file == null ? null : new FontResolverInfo(file);
        }

        public byte[] GetFont(string faceName)
        {
            return File.ReadAllBytes(faceName);
        }

        private string Find(string name)
        {
            return _files.FirstOrDefault(f => string.Equals(Path.GetFileNameWithoutExtension(f), name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
