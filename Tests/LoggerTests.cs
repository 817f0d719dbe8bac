/*
 * Checks Logger's filtering and line format by writing to a file in the application's startup
 * folder.
 */
using System.IO;
using System.Windows.Forms;
using BelbeZa.Model;
using Xunit;

namespace BelbeZa.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void WritesEveryIndexedLineWhileTickedAndOnlyErrorsOtherwise()
        {
            // Deleted first so that only this test's lines are read; File.Delete does not throw
            // when the file is absent.
            string path = Path.Combine(Application.StartupPath, "FWUP-test.txt");
            File.Delete(path);
            try
            {
                Logger.WriteLog = true;
                Logger.LogMessageToFile("line one", false, "FWUP-test.txt");
                Logger.WriteLog = false;
                Logger.LogMessageToFile("line two", false, "FWUP-test.txt");
                // The true flag marks an error line, which is written even with WriteLog off; its
                // bytes follow in uppercase hex, each followed by a space.
                Logger.LogMessageToFile("error line", new byte[] { 0x0A, 0xFF }, true, "FWUP-test.txt");

                string[] lines = File.ReadAllLines(path);
                Assert.Equal(2, lines.Length);
                Assert.Matches(@"^\d{4}  : \d\d:\d\d:\d{3} : line one$", lines[0]);
                Assert.Matches(@"^\d{4}  : \d\d:\d\d:\d{3} : error line 0A FF $", lines[1]);
            }
            finally
            {
                // Reset because WriteLog is static and shared with other tests.
                Logger.WriteLog = false;
                File.Delete(path);
            }
        }
    }
}
