/*
 * Rotates user-chosen pages of a PDF by 90, 180 or 270 degrees and writes the result as a new
 * file, leaving the input untouched. Execute parses and validates the arguments and opens the
 * source through PdfHelper. It converts the 1-based --pages text to 0-based indices with
 * ExpandRangesToIndices, copies all pages into a fresh document, rotates the listed pages on that
 * copy and saves it. Both documents are released in the finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ComPDFKit.PDFDocument;
using PdfPageCLI.Helpers;

namespace PdfPageCLI.Commands
{
    /// <summary>
    /// 旋转页面指令处理器
    /// 用户计数从 1 开始：--pages N --angle N
    /// </summary>
    public static class RotateCommand
    {
        /// <summary>
        /// Returns 0 for success or help, 1 for argument errors, 2 for a FileNotFoundException and
        /// 3 for any other exception raised while processing.
        /// </summary>
        public static int Execute(string[] args)
        {
            string inputPath = null;
            string outputDir = null;
            string outputName = null;
            string pages = null;
            // Zero means --angle was not given; the parser only ever stores 90, 180 or 270.
            int angle = 0;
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
                else if (arg == "--angle")
                {
                    if (i + 1 >= args.Length)
                    {
                        ConsoleHelper.WriteError("--angle requires a rotation angle");
                        return 1;
                    }
                    // The text must parse as an integer and match one of the three values exactly,
                    // so "45", "360" and "-90" are all rejected.
                    if (!int.TryParse(args[++i], out angle) || (angle != 90 && angle != 180 && angle != 270))
                    {
                        ConsoleHelper.WriteError("--angle only supports 90, 180, or 270");
                        return 1;
                    }
                }
                else if (arg == "--overwrite")
                {
                    overwrite = true;
                }
                else if (!arg.StartsWith("-") && inputPath == null)
                {
                    // Only the first bare argument becomes the input; any further one is reported
                    // as unknown.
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
                // An --output ending in .pdf is treated as the output file itself and overrides
                // --name; "-o rotated.pdf" leaves an empty directory part, which the default below
                // then replaces.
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

            if (string.IsNullOrEmpty(pages))
            {
                ConsoleHelper.WriteError("Please use --pages to specify the page range to rotate");
                ShowHelp();
                return 1;
            }

            if (angle == 0)
            {
                ConsoleHelper.WriteError("Please use --angle to specify the rotation angle");
                ShowHelp();
                return 1;
            }

            // 设置默认输出目录为输入文件同目录
            if (string.IsNullOrEmpty(outputDir))
            {
                outputDir = Program.GetDefaultOutputDir(inputPath);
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
                
                // 获取实际需要旋转的页面索引（0-based）
                int[] pageIndices = ExpandRangesToIndices(ranges, totalPages);

                // 确定输出文件名
                if (string.IsNullOrEmpty(outputName))
                {
                    var sourceFileName = Path.GetFileNameWithoutExtension(inputPath);
                    // Both the raw --pages text and the angle go into the default name: "scan.pdf"
                    // with --pages 2-4 --angle 90 becomes "scan_rotated_2-4_90.pdf".
                    outputName = $"{sourceFileName}_rotated_{pages}_{angle}.pdf";
                }

                // 确保输出目录存在
                if (!Directory.Exists(outputDir))
                    Directory.CreateDirectory(outputDir);

                // 创建新文档并复制所有页面
                resultDoc = CPDFDocument.CreateDocument();
                
                // 使用 ImportPagesAtIndex 导入所有页面
                string pageRange = $"1-{totalPages}";
                // The copy is imported at index 0 in source order, so indices computed from the
                // source address the same pages here and the input file is never changed.
                resultDoc.ImportPagesAtIndex(sourceDoc, pageRange, 0);

                // 逐页旋转
                foreach (int pageIndex in pageIndices)
                {
                    // Each listed index gets one RotatePage call with the chosen angle, so an
                    // index that appears twice in pageIndices is rotated twice.
                    resultDoc.RotatePage(pageIndex, angle);
                }

                string outputPath = Path.Combine(outputDir, outputName);
                PdfHelper.SaveDocument(resultDoc, outputPath, overwrite);

                // The count is the number of indices, one for each page listed in the ranges.
                ConsoleHelper.WriteSuccess($"Rotation complete: {outputPath} ({pageIndices.Length} pages rotated by {angle}°)");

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
                // exception; the null checks cover a failure before one was created.
                resultDoc?.Release();
                sourceDoc?.Release();
            }
        }

        /// <summary>
        /// 将页面范围列表展开为 0-based 页面索引数组
        /// </summary>
        private static int[] ExpandRangesToIndices(List<Tuple<int, int>> ranges, int maxPage)
        {
            // Walks each inclusive 1-based range in the given order and subtracts one from every
            // page: ranges (1,3) and (5,5) give [0, 1, 2, 4]. Overlapping ranges are not merged,
            // so shared pages appear more than once.
            var indices = new List<int>();
            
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
            // The verbatim string prints its doubled quotes as single quotes, so users see "2-5".
            Console.WriteLine(
@"Usage: compdf_cli.exe rotate <input.pdf> --pages <range> --angle <90|180|270> [options]

Rotate the orientation of specified pages in PDF file.

Options:
  --pages <range>        Required, page range, such as ""2-5"" or ""3""
  --angle <angle>        Required, rotation angle (90, 180 or 270)
  --name <filename>      Output filename (default: {original_filename}_rotated_{range}_{angle}.pdf)
  --output, -o <directory>   Output directory (default: same as input file)
  --overwrite           Allow overwriting existing files
  --help, -h            Show this help information

Examples:
  compdf_cli.exe rotate document.pdf --pages 1-3 --angle 90
  compdf_cli.exe rotate document.pdf --pages 5 --angle 180 --name rotated.pdf
  compdf_cli.exe rotate document.pdf --pages 2-4 --angle 270 -o C:\Output --overwrite");
        }
    }
}
