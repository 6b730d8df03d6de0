// Part of the stand-in for the PDF SDK that src/ imports (see README): a helper of its own that
// reads the SDK's page-range texts.
using System;
using System.Collections.Generic;

namespace ComPDFKit
{
    internal static class PageRanges
    {
        /// <summary>
        /// Reads a range text such as "3", "2-5" or "0-2,4" whose page numbers start at
        /// firstPage, into 0-based page indices in the order given. A malformed part, or one
        /// naming a page the document lacks, throws.
        /// </summary>
        internal static List<int> Parse(string text, int firstPage, int pageCount)
        {
            var indices = new List<int>();
            foreach (string part in (text ?? "").Split(','))
            {
                string[] bounds = part.Split('-');
                if (bounds.Length > 2 || !int.TryParse(bounds[0], out int start)
                    || !int.TryParse(bounds[bounds.Length - 1], out int end))
                    throw new ArgumentException("Invalid page range: \"" + part + "\"");
                if (start < firstPage || start > end || end - firstPage >= pageCount)
                    throw new ArgumentException($"Page range \"{part}\" is outside the document's {pageCount} pages");
                for (int page = start; page <= end; page++)
                    indices.Add(page - firstPage);
            }
            return indices;
        }
    }
}
