/*
 * Checks that loggers from LoggingBootstrap's factory write Information lines with level,
 * application name and category to a file in the given folder, while Debug lines are dropped. A
 * path that cannot be used comes back as a LoggingInitializationException.
 */
using FenraTor.Logging;
using Microsoft.Extensions.Logging;

namespace FenraTor.Tests.Logging;

public class LoggingBootstrapTests
{
    [Fact]
    public void WritesInformationLinesToADailyFileInTheGivenFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "fenrator-log-" + Guid.NewGuid().ToString("N"));
        try
        {
            // Disposing before reading makes sure the lines are written and the file is released.
            using (var bootstrap = new LoggingBootstrap("Tests", "fenrator.log", logDirectory: folder))
            {
                var logger = bootstrap.LoggerFactory.CreateLogger("Timing");
                logger.LogInformation("Pair {Pair} started", 3);
                logger.LogDebug("hidden detail");
            }

            // Exactly one file matching the name pattern must exist in the folder.
            var text = File.ReadAllText(Assert.Single(Directory.GetFiles(folder, "fenrator*.log")));
            Assert.Contains("[INF] [Tests ", text);
            Assert.Contains("[Timing] Pair 3 started", text);
            Assert.DoesNotContain("hidden detail", text);
        }
        finally
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void InvalidFolderFailsAsInitializationError()
    {
        // The NUL character makes the folder path invalid. The resulting ArgumentException is
        // wrapped, and no log file path is recorded.
        var error = Assert.Throws<LoggingInitializationException>(() => new LoggingBootstrap("Tests", "fenrator.log", logDirectory: "bad\0dir"));

        Assert.IsType<ArgumentException>(error.InnerException);
        Assert.Null(error.LogFilePath);
    }
}
