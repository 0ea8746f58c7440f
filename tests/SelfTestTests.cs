using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Yuletide.Tests
{
    public class SelfTestTests
    {
        [Fact]
        public void DropsSelfTestRunsThroughTheExampleHostToItsDoneLine()
        {
            string root = Path.Combine(Path.GetTempPath(), "yuletide-selftest-" + Guid.NewGuid().ToString("N"), "BepInEx");
            Directory.CreateDirectory(Path.Combine(root, "config"));
            File.WriteAllText(Path.Combine(root, "config", "yuletide_selftest.txt"), "Viking\nYule\ndrops\n");
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Yuletide.Example.dll"));
            start.ArgumentList.Add(root);
            using Process host = Process.Start(start);
            string log = host.StandardOutput.ReadToEnd();
            Assert.True(host.WaitForExit(120000));
            Assert.Contains("YULE TEST PASS", log);
            Assert.Contains("YULE TEST: done", log);
            Assert.DoesNotContain("YULE TEST FAIL", log);
            Assert.DoesNotContain("[Error", log);
        }
    }
}
