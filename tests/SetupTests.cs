using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Program.Tests
{
    public class SetupTests
    {
        [Fact]
        public void VerifyChecksTheEmbeddedPayload()
        {
            var psi = new ProcessStartInfo("mono", "PrireDorSetup.exe --verify")
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            using (var p = Process.Start(psi))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
                Assert.Matches(@"^\[OK\] Embedded PrireDor payload verified\. Entries: 6\s*$", output);
            }
            Assert.Equal("/tmp/priredor-tests-home", Environment.GetEnvironmentVariable("HOME"));
        }
    }
}
