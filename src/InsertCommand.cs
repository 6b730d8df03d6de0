/*
 * Inserts into a target PDF either a page range taken from another PDF or a single new page built
 * from an image, and saves the result as a new file. Execute first parses and cross-checks the
 * options: exactly one of --source or --image and a 1-based --at position. Source mode also needs
 * --pages, and image mode needs both dimensions. It then copies every target page into a fresh
 * document, inserts into that copy at the 0-based position and saves through PdfHelper. All opened
 * documents are released in the finally block.
 */
using System;
using System.Globalization;
using System.IO;
using ComPDFKit.PDFDocument;
using PdfPageCLI.Helpers;

namespace PdfPageCLI.Commands
{
    /// <summary>
    /// 插入页面/图片指令处理器
    /// 用户计数从 1 开始：--at N（插入到第 N 位之前）
    /// </summary>
    public static class InsertCommand
    {
        /// <summary>
        /// Returns 0 for success or help, 1 for argument or position errors, 2 for a missing image
        /// or a FileNotFoundException, and 3 for any other exception.
        /// </summary>
        public static int Execute(string[] args)
        {
            string targetPath = null;
            string outputDir = null;
            string outputName = null;
            string sourcePath = null;
            string imagePath = null;
            string pages = null;
            // Zero marks --at as not given, since parsing rejects any value below 1.
            int insertAt = 0;
            // Width and height likewise stay 0 until a positive value is parsed, which is how the
            // image-mode check later tells whether they were supplied.
            float imageWidth = 0;
            float imageHeight = 0;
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
                else if (arg == "--source")
                {
                    if (i + 1 >= args.Length)
                    {
                        ConsoleHelper.WriteError("--source requires a source PDF file");
                        return 1;
                    }
                    sourcePath = args[++i];
                }
                else if (arg == "--image")
                {
                    if (i + 1 >= args.Length)
                    {
                        ConsoleHelper.WriteError("--image requires an image file path");
                        return 1;
                    }
                    imagePath = args[++i];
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
                else if (arg == "--at")
                {
                    if (i + 1 >= args.Length)
                    {
                        ConsoleHelper.WriteError("--at requires an insert position");
                        return 1;
                    }
                    // A non-number or a value such as 0 or -3 is rejected here; the upper bound
                    // depends on the target's page count and is only checked after the file is
                    // opened.
                    if (!int.TryParse(args[++i], out insertAt) || insertAt < 1)
                    {
                        ConsoleHelper.WriteError("--at must be a positive integer");
                        return 1;
                    }
                }
                else if (arg == "--width")
                {
                    if (i + 1 >= args.Length)
                    {
                        ConsoleHelper.WriteError("--width requires a width");
                        return 1;
                    }
                    // Parsed with the invariant culture so "595.5" reads the same under any system
                    // locale; zero and negatives are rejected.
                    if (!float.TryParse(args[++i], NumberStyles.Float, CultureInfo.InvariantCulture, out imageWidth) || imageWidth <= 0)
                    {
                        ConsoleHelper.WriteError("--width must be a positive number");
                        return 1;
                    }
                }
                else if (arg == "--height")
                {
                    if (i + 1 >= args.Length)
                    {
                        ConsoleHelper.WriteError("--height requires a height");
                        return 1;
                    }
                    if (!float.TryParse(args[++i], NumberStyles.Float, CultureInfo.InvariantCulture, out imageHeight) || imageHeight <= 0)
                    {
                        ConsoleHelper.WriteError("--height must be a positive number");
                        return 1;
                    }
                }
                else if (arg == "--overwrite")
                {
                    overwrite = true;
                }
                else if (!arg.StartsWith("-") && targetPath == null)
                {
                    // Only the first bare argument becomes the target; a second one is reported as
                    // unknown.
                    targetPath = arg;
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
                // A value like "out\merged.pdf" is split into directory "out" and name
                // "merged.pdf", replacing any --name.
                outputName = Path.GetFileName(outputDir);
                outputDir = Path.GetDirectoryName(outputDir);
            }

            // 验证参数
            if (string.IsNullOrEmpty(targetPath))
            {
                ConsoleHelper.WriteError("Please specify a target PDF file");
                ShowHelp();
                return 1;
            }

            if (string.IsNullOrEmpty(outputDir))
            {
                outputDir = Program.GetDefaultOutputDir(targetPath);
            }

            bool hasSource = !string.IsNullOrEmpty(sourcePath);
            bool hasImage = !string.IsNullOrEmpty(imagePath);

            // The two modes exclude each other; options belonging to the unused mode, such as
            // --width with --source, are accepted but have no effect.
            if (hasSource && hasImage)
            {
                ConsoleHelper.WriteError("--source and --image cannot be used together");
                return 1;
            }

            if (!hasSource && !hasImage)
            {
                ConsoleHelper.WriteError("--source or --image is required");
                return 1;
            }

            if (insertAt == 0)
            {
                ConsoleHelper.WriteError("Please use --at to specify the insert position");
                return 1;
            }

            if (hasSource)
            {
                if (string.IsNullOrEmpty(pages))
                {
                    ConsoleHelper.WriteError("--pages is required when using --source");
                    return 1;
                }
            }
            else
            {
                // Checking for zero is enough because the parser only ever stores positive values;
                // one missing dimension is enough to fail.
                if (imageWidth == 0 || imageHeight == 0)
                {
                    ConsoleHelper.WriteError("--width and --height are required when using --image");
                    return 1;
                }
            }

            CPDFDocument targetDoc = null;
            CPDFDocument sourceDoc = null;
            CPDFDocument resultDoc = null;

            try
            {
                // 打开目标 PDF
                targetDoc = PdfHelper.OpenDocument(targetPath);
                int targetPageCount = PdfHelper.GetPageCount(targetDoc);
                ConsoleHelper.WriteInfo($"Opened target file: {targetPath} ({targetPageCount} pages)");

                // 验证插入位置
                if (insertAt > targetPageCount + 1)
                {
                    // Valid positions run from 1 to one past the last page: for a 5-page target,
                    // --at 6 appends after page 5 and --at 7 is rejected. This return happens
                    // inside try, so the finally block still releases the target.
                    ConsoleHelper.WriteError($"--at is out of range (1-{targetPageCount + 1})");
                    return 1;
                }

                // 确定输出文件名
                if (string.IsNullOrEmpty(outputName))
                {
                    var targetName = Path.GetFileNameWithoutExtension(targetPath);
                    if (hasSource)
                    {
                        // For example, target "doc.pdf" with --pages 1-3 --at 2 yields
                        // "doc_inserted_1-3_at_2.pdf".
                        outputName = $"{targetName}_inserted_{pages}_at_{insertAt}.pdf";
                    }
                    else
                    {
                        outputName = $"{targetName}_inserted_image_at_{insertAt}.pdf";
                    }
                }

                // 确保输出目录存在
                if (!Directory.Exists(outputDir))
                    Directory.CreateDirectory(outputDir);

                // 创建新文档并复制所有页面
                resultDoc = CPDFDocument.CreateDocument();
                string pageRange = $"1-{targetPageCount}";
                // Importing the whole target at index 0 builds a working copy in the original
                // order, so --at numbers map directly onto this copy and the target file itself is
                // never modified.
                resultDoc.ImportPagesAtIndex(targetDoc, pageRange, 0);

                // 转换插入位置为 0-based
                int insertIndex = insertAt - 1;

                // 执行插入操作
                if (hasSource)
                {
                    sourceDoc = PdfHelper.OpenDocument(sourcePath);
                    int sourcePageCount = PdfHelper.GetPageCount(sourceDoc);
                    ConsoleHelper.WriteInfo($"Opened source file: {sourcePath} ({sourcePageCount} pages)");

                    // 解析页面范围，导入第一个范围的页面
                    var range = PdfHelper.ParsePageRange(pages, sourcePageCount)[0];
                    // A single page is written as "5" rather than "5-5" in the import string, and
                    // any ranges after the first in --pages are not used.
                    string importRange = range.Item1 == range.Item2 ? 
                        range.Item1.ToString() : $"{range.Item1}-{range.Item2}";
                    // Source pages land before the page that was at insertIndex: with --at 2 and
                    // pages 1-3, the copies become pages 2 to 4 and the old page 2 moves to 5.
                    resultDoc.ImportPagesAtIndex(sourceDoc, importRange, insertIndex);
                    
                    // The count comes from the first range alone, e.g. 1-3 gives 3 - 1 + 1 = 3.
                    int totalInserted = range.Item2 - range.Item1 + 1;
                    ConsoleHelper.WriteSuccess($"Insert complete: {totalInserted} pages inserted at position {insertAt}");
                }
                else
                {
                    // 验证图片文件
                    if (!File.Exists(imagePath))
                    {
                        ConsoleHelper.WriteError($"Image file not found: {imagePath}");
                        // The image is checked only after the target is opened and copied, and
                        // this early return inside try still runs the finally block.
                        return 2;
                    }

                    // Width, height and image path are passed straight through; no unit conversion
                    // happens here.
                    resultDoc.InsertPage(insertIndex, imageWidth, imageHeight, imagePath);
                    ConsoleHelper.WriteSuccess($"Insert complete: image page inserted at position {insertAt} (size: {imageWidth}x{imageHeight})");
                }

                string outputPath = Path.Combine(outputDir, outputName);
                PdfHelper.SaveDocument(resultDoc, outputPath, overwrite);
                ConsoleHelper.WriteSuccess($"Output file: {outputPath}");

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
                // Documents are released in reverse order of opening, and the null checks skip any
                // that were never opened, such as sourceDoc in image mode.
                sourceDoc?.Release();
                resultDoc?.Release();
                targetDoc?.Release();
            }
        }

        private static void ShowHelp()
        {
            Console.WriteLine(
@"Usage: compdf_cli.exe insert <target.pdf> [options]

Insert pages or images into PDF file.

Options:
  --source <file>       Source PDF file (choose one with --image)
  --image <file>        Image file path (choose one with --source)
  --pages <range>       Page range from source PDF, such as ""2-5"" or ""3"" (--source mode only)
  --at <position>       Required, insert position (1-based, insert before this position)
  --width <width>       Image page width (--image mode only)
  --height <height>     Image page height (--image mode only)
  --name <filename>     Output filename (default: {target_filename}_inserted_{content}_at_{position}.pdf)
  --output, -o <directory>   Output directory (default: same as input file)
  --overwrite          Allow overwriting existing files
  --help, -h           Show this help information

Examples:
  # Insert PDF pages
  compdf_cli.exe insert target.pdf --source source.pdf --pages 1-3 --at 2
  # Insert image page
  compdf_cli.exe insert target.pdf --image photo.jpg --at 1 --width 595 --height 842
  compdf_cli.exe insert target.pdf --source pages.pdf --pages 5 --at 10 --name result.pdf --overwrite");
        }
    }
}
