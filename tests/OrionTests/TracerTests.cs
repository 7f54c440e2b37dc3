/*
 * Points a Tracer at a log in a temporary folder with the level set to WARN, then writes entries
 * and creates three rotated files with dates in their names. LogFilesCleanup runs against a fixed
 * "now". Measured from that day, the file 31 days old is deleted while the ones 30 days and 1 day
 * old stay. The log must hold the ERROR entry but not the INFO one, which is below WARN.
 */
using System;
using System.IO;
using Orion;
using Xunit;

namespace OrionTests
{
    public class TracerTests
    {
        [Fact]
        public void CleanupDeletesRotatedLogsPastTheRetention()
        {
            string dir = Path.Combine(Path.GetTempPath(), "orion-log-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Tracer tracer = new Tracer();
            tracer.LogFileFullName = Path.Combine(dir, "OrionConnector.log");
            tracer.LogLevel = Tracer.eLogLevel.WARN;
            tracer.Error("kept");
            tracer.Info("dropped");
            // A null content array still writes the message, followed by a space and the line end,
            // as the check at the end shows.
            tracer.Write(Tracer.eLogLevel.ERROR, "no content", (byte[])null);
            tracer.Write("no content either", (byte[])null);
            DateTime now = new DateTime(2026, 3, 31);
            foreach (string date in new string[] { "2026-02-28", "2026-03-01", "2026-03-30" })
                File.WriteAllText(Path.Combine(dir, "OrionConnector-" + date + ".log"), date);
            tracer.LogFilesCleanup(now);
            Assert.False(File.Exists(Path.Combine(dir, "OrionConnector-2026-02-28.log")));
            Assert.True(File.Exists(Path.Combine(dir, "OrionConnector-2026-03-01.log")));
            Assert.True(File.Exists(Path.Combine(dir, "OrionConnector-2026-03-30.log")));
            string text = File.ReadAllText(tracer.LogFileFullName);
            Assert.Contains(" kept", text);
            Assert.DoesNotContain("dropped", text);
            Assert.Contains(" no content \n", text.Replace("\r", ""));
            Directory.Delete(dir, true);
        }
    }
}
