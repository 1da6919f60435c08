/*
 * Checks that Logging.Log appends one time-stamped line per call to the file named by the static
 * log_filename, and writes nothing while that name is empty.
 */
using LoggingTools;

namespace LorriRa.Tests;

public class LoggingTests
{
    [Fact]
    public void Log_AppendsTimeStampedLines_AndNothingWithoutFileName()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".log");
        try
        {
            Logging.log_filename = "";
            Logging.Log("dropped");
            Assert.False(File.Exists(path));

            Logging.log_filename = path;
            Logging.Log("first");
            Logging.Log("second");

            var lines = File.ReadAllLines(path);
            Assert.Equal(2, lines.Length);
            Assert.Matches(@"^\d{1,2}:\d{1,2}:\d{1,2}:\d{1,3} - first$", lines[0]);
            Assert.EndsWith(" - second", lines[1]);
        }
        finally
        {
            // log_filename is static and shared by every caller, so it is reset here even when an
            // assertion fails.
            Logging.log_filename = null!;
            File.Delete(path);
        }
    }
}
