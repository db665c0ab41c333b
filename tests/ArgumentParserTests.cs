/*
 * Checks ArgumentParser.Parse: spaces and tabs split arguments, quotes group text, a doubled quote
 * inside quotes yields one quote, and an unclosed quote runs to the end.
 */
using Xunit;

namespace CommandProvider.Tests
{
    public class ArgumentParserTests
    {
        [Theory]
        [InlineData(" -csv \"my file.txt\"\ta\"b ", "-csv|my file.txt|a\"b")]
        [InlineData("\"a\"\"b\" c", "a\"b|c")]
        [InlineData("x \"runs to the end", "x|runs to the end")]
        [InlineData("\"\" y", "|y")]
        public void SplitsOnWhiteSpaceAndHonoursQuotes(string commandLine, string expected)
        {
            // The expected text is split on '|', so "|y" stands for an empty argument followed by
            // y, and no argument comes from leading or trailing blanks.
            Assert.Equal(expected.Split('|'), ArgumentParser.Parse(commandLine));
        }
    }
}
