using System;
using System.IO;
using DrareBex.Launcher.Core;
using Xunit;

namespace DrareBex.Launcher.Tests
{
    public class LogTests
    {
        [Fact]
        public void LinesGoToTheFileInTheRootAndAnUnwritableRootLeavesNoLog()
        {
            // A first run: the root does not exist yet.
            var temp = Path.Combine(Path.GetTempPath(), "telravik-log-" + Guid.NewGuid());
            var root = Path.Combine(temp, "DrareBex");
            Log.Open(root);
            Log.Info("Launcher started");
            Log.Error("Update failed", new InvalidOperationException("The manifest is damaged."));

            var text = File.ReadAllText(Log.FilePath);
            Assert.StartsWith(root, Log.FilePath);
            Assert.Contains("INFO Launcher started", text);
            Assert.Contains("ERROR Update failed", text);
            Assert.Contains("The manifest is damaged.", text);

            // A root below a file can't be created: no log, and the program goes on.
            Log.Open(Path.Combine(Log.FilePath, "below-a-file"));
            Assert.Null(Log.FilePath);
            Log.Info("dropped");
            Directory.Delete(temp, recursive: true);
        }
    }
}
