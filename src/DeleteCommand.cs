/*
 * Removes user-chosen pages from a PDF and writes the result as a new file, leaving the input
 * untouched. Execute parses the arguments and fills in a default output directory and name. It
 * then opens the source through PdfHelper and turns the 1-based --pages text into 0-based indices
 * with ExpandRangesToIndices. Finally it copies every page into a fresh document, removes the
 * chosen pages from that copy and saves it. Both documents are released in the finally block
 * whichever way the method exits.
 */
using System;
using System.IO;
using ComPDFKit.PDFDocument;
using PdfPageCLI.Helpers;

namespace PdfPageCLI.Commands
{
    /// <summary>
    /// 删除页面指令处理器
    /// 用户计数从 1 开始：--pages N
    /// </summary>
    public static class DeleteCommand
    {
        /// <summary>
        /// Returns 0 for success or help, 1 for argument errors, 2 for a FileNotFoundException and
        /// 3 for any other exception. Arguments are checked in order, so an error in an earlier
        /// argument is reported before a later --help is reached.
        /// </summary>
        public static int Execute(string[] args)
        {
            string inputPath = null;
            string outputDir = null;
            string outputName = null;
            string pages = null;
            bool overwrite = false;

            // 解析参数
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];

                if (arg == "--help" || arg == "-h")
                {
                    ShowHelp();
                    return 0;
                }
                else if (arg == "--output" || arg == "-o")
                {
                    if (i + 1 >= args.Length)
                    {
                        ConsoleHelper.WriteError("--output requires a directory path");
                        return 1;
                    }
                    // The pre-increment consumes the value, so the loop skips it and it is never
                    // taken as the input path.
                    outputDir = args[++i];
                }
                else if (arg == "--name")
                {
                    if (i + 1 >= args.Length)
                    {
                        ConsoleHelper.WriteError("--name requires a filename");
                        return 1;
                    }
                    outputName = args[++i];
                    // Only a missing extension is added, compared case-insensitively: "cleaned"
                    // becomes "cleaned.pdf", while "cleaned.PDF" is kept as is.
                    if (!outputName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                        outputName += ".pdf";
                }
                else if (arg == "--pages")
                {
                    if (i + 1 >= args.Length)
                    {
                        ConsoleHelper.WriteError("--pages requires a page range");
                        return 1;
                    }
                    pages = args[++i];
                }
                else if (arg == "--overwrite")
                {
                    overwrite = true;
                }
                else if (!arg.StartsWith("-") && inputPath == null)
                {
                    // Only the first bare argument becomes the input; a second one fails this test
                    // and falls through to the unknown-argument error below.
                    inputPath = arg;
                }
                else
                {
                    ConsoleHelper.WriteError($"Unknown argument: {arg}");
                    return 1;
                }
            }

            // 处理 output 中的完整路径
            if (!string.IsNullOrEmpty(outputDir) && outputDir.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                // An --output value ending in .pdf is taken as a full file path and overrides any
                // --name: "C:\Out\a.pdf" gives directory "C:\Out" and name "a.pdf".
                outputName = Path.GetFileName(outputDir);
                outputDir = Path.GetDirectoryName(outputDir);
            }

            // 验证输入参数
            if (string.IsNullOrEmpty(inputPath))
            {
                ConsoleHelper.WriteError("Please specify an input PDF file");
                ShowHelp();
                return 1;
            }

            // This default runs after the split above, so a bare "-o a.pdf", whose directory part
            // is empty, still ends up in the default directory.
            if (string.IsNullOrEmpty(outputDir))
            {
                outputDir = Program.GetDefaultOutputDir(inputPath);
            }

            if (string.IsNullOrEmpty(pages))
            {
                ConsoleHelper.WriteError("Please use --pages to specify the page range to delete");
                ShowHelp();
                return 1;
            }

            CPDFDocument sourceDoc = null;
            CPDFDocument resultDoc = null;

            try
            {
                // 打开 PDF
                sourceDoc = PdfHelper.OpenDocument(inputPath);
                int totalPages = PdfHelper.GetPageCount(sourceDoc);
                ConsoleHelper.WriteInfo($"Opened file: {inputPath} ({totalPages} pages)");

                // 解析页面范围（验证范围有效性）
                var ranges = PdfHelper.ParsePageRange(pages, totalPages);
                
                // 获取要删除的页面索引（0-based）
                int[] pageIndices = ExpandRangesToIndices(ranges, totalPages);

                // 确定输出文件名
                if (string.IsNullOrEmpty(outputName))
                {
                    var sourceFileName = Path.GetFileNameWithoutExtension(inputPath);
                    // The raw --pages text goes into the name unchanged, so "report.pdf" with
                    // --pages 2-4 yields "report_deleted_2-4.pdf".
                    outputName = $"{sourceFileName}_deleted_{pages}.pdf";
                }

                // 确保输出目录存在
                if (!Directory.Exists(outputDir))
                    Directory.CreateDirectory(outputDir);

                // 创建新文档并复制所有页面
                resultDoc = CPDFDocument.CreateDocument();
                
                // 使用 ImportPagesAtIndex 导入所有页面
                string pageRange = $"1-{totalPages}";
                // Pages are imported at index 0 into an empty document, so the copy keeps the
                // source order and the 0-based indices computed from the source still point at the
                // same pages; the removal acts only on this copy.
                resultDoc.ImportPagesAtIndex(sourceDoc, pageRange, 0);

                // RemovePages
                resultDoc.RemovePages(pageIndices);

                string outputPath = Path.Combine(outputDir, outputName);
                PdfHelper.SaveDocument(resultDoc, outputPath, overwrite);

                ConsoleHelper.WriteSuccess($"Delete complete: {outputPath} ({pageIndices.Length} pages removed)");

                return 0;
            }
            catch (FileNotFoundException ex)
            {
                ConsoleHelper.WriteError(ex.Message);
                return 2;
            }
            catch (Exception ex)
            {
                ConsoleHelper.WriteError(ex.Message);
                return 3;
            }
            finally
            {
                // Releasing in finally frees the native documents on success and on either caught
                // exception alike; the null checks cover a failure before a document was created.
                resultDoc?.Release();
                sourceDoc?.Release();
            }
        }

        /// <summary>
        /// 将页面范围列表展开为 0-based 页面索引数组
        /// </summary>
        private static int[] ExpandRangesToIndices(System.Collections.Generic.List<Tuple<int, int>> ranges, int maxPage)
        {
            // Each inclusive 1-based range is walked in the order given and every page number is
            // shifted down by one: ranges (2,4) and (7,7) give [1, 2, 3, 6]. Results are neither
            // sorted nor deduplicated.
            var indices = new System.Collections.Generic.List<int>();
            
            foreach (var range in ranges)
            {
                for (int page = range.Item1; page <= range.Item2; page++)
                {
                    indices.Add(page - 1); // 转换为 0-based 索引
                }
            }

            return indices.ToArray();
        }

        private static void ShowHelp()
        {
            Console.WriteLine(
@"Usage: compdf_cli.exe delete <input.pdf> --pages <range> [options]

Delete specified pages from PDF file.

Options:
  --pages <range>        Required, page range, such as ""2-5"" or ""3""
  --name <filename>      Output filename (default: {original_filename}_deleted_{range}.pdf)
  --output, -o <directory>   Output directory (default: same as input file)
  --overwrite           Allow overwriting existing files
  --help, -h            Show this help information

Examples:
  compdf_cli.exe delete document.pdf --pages 1-3
  compdf_cli.exe delete document.pdf --pages 5 --name cleaned.pdf
  compdf_cli.exe delete document.pdf --pages 2-4 -o C:\Output --overwrite");
        }
    }
}
