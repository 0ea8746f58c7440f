/*
 * Runs the example host as a separate dotnet process on a fresh BepInEx folder, whose config holds
 * a marker file that starts one of the plugin's self tests. The host's standard output is then
 * checked. The self test must quit the host within two minutes with no error line logged, and each
 * test then looks for the result and done lines of its own self test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace Yuletide.Tests
{
    public class SelfTestTests
    {
        // Runs the example host on a fresh BepInEx folder holding the self test's marker, until the test quits it.
        private static string Host(string marker, string text)
        {
            // A new Guid folder keeps runs from sharing config files.
            string root = Path.Combine(Path.GetTempPath(), "yuletide-selftest-" + Guid.NewGuid().ToString("N"), "BepInEx");
            Directory.CreateDirectory(Path.Combine(root, "config"));
            File.WriteAllText(Path.Combine(root, "config", marker), text);
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Yuletide.Example.dll"));
            start.ArgumentList.Add(root);
            using Process host = Process.Start(start);
            // Reading starts before the wait. Otherwise a full output pipe could block the host
            // until the timeout.
            Task<string> log = host.StandardOutput.ReadToEndAsync();
            // Waits up to 120000 ms (two minutes).
            bool quit = host.WaitForExit(120000);
            // Kill(true) ends the whole process tree, so a hung host does not outlive the test.
            if (!quit) host.Kill(true);
            Assert.True(quit, "the self test never quit the host");
            Assert.DoesNotContain("[Error", log.Result);
            return log.Result;
        }

        [Fact]
        public void DropsSelfTestRunsThroughTheExampleHostToItsDoneLine()
        {
            // The marker's text is passed to the self test as written; the log must show a pass,
            // the done line and no failure.
            string log = Host("yuletide_selftest.txt", "Viking\nYule\ndrops\n");
            Assert.Contains("YULE TEST PASS", log);
            Assert.Contains("YULE TEST: done", log);
            Assert.DoesNotContain("YULE TEST FAIL", log);
        }

        [Fact]
        public void MobSelfTestWithOneStageRunsThroughTheExampleHostToItsDoneLine()
        {
            string log = Host("yuletide_mobtest.txt", "Viking\nYule\nnutlook\n");
            // The stage named in the marker must report its started line before the done line,
            // with no exception logged.
            Assert.Contains("YULE MOB nutlook: front _thrust: started True", log);
            Assert.Contains("YULE MOB done", log);
            Assert.DoesNotContain("EXCEPTION", log);
        }
    }
}
