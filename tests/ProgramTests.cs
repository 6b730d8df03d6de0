/*
 * Checks the exit codes of Program.Main for no arguments, an unknown command name and a command
 * asked for --help.
 */
using Xunit;

namespace PdfPageCLI.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void Start_ListsCommandsWithoutArguments_AndRejectsAnUnknownCommand()
        {
            Assert.Equal(0, Program.Main(new string[0]));
            Assert.Equal(1, Program.Main(new[] { "nosuch" }));
            Assert.Equal(0, Program.Main(new[] { "rotate", "--help" }));
        }
    }
}
