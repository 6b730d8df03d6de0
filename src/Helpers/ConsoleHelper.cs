using System;

namespace PdfPageCLI.Helpers
{
    /// <summary>
    /// Prints the commands' messages: errors to the error stream in red, information and
    /// success to the output stream.
    /// </summary>
    public static class ConsoleHelper
    {
        public static void WriteError(string message)
        {
            Write(Console.Error, "Error: " + message, ConsoleColor.Red);
        }

        public static void WriteInfo(string message)
        {
            Write(Console.Out, message, null);
        }

        public static void WriteSuccess(string message)
        {
            Write(Console.Out, message, ConsoleColor.Green);
        }

        private static void Write(System.IO.TextWriter writer, string message, ConsoleColor? color)
        {
            if (color.HasValue)
                Console.ForegroundColor = color.Value;
            writer.WriteLine(message);
            if (color.HasValue)
                Console.ResetColor();
        }
    }
}
