/*
 * Tests the altarel.exe command line under Mono. Run points SHAREPOINT_FARM at a farm description
 * file and returns the exit code and the whole standard output. Each test writes a farm
 * description, or none, runs one command, and checks the exact lines printed and the exit code.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace NorraNo.Tests
{
    // altarel.exe run with Mono as a user runs it.
    public class AltarelTests
    {
        private static (int exitCode, string output) Run(string farmPath, params string[] args)
        {
            var start = new ProcessStartInfo("mono", Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "altarel.exe") + " " + string.Join(" ", args))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            // A null farm becomes an empty value, which the stub Settings treats as unset, so the
            // lookup falls back to altarel's appSettings.
            start.EnvironmentVariables["SHAREPOINT_FARM"] = farmPath ?? "";
            using (var process = Process.Start(start))
            {
                // The output is read to its end before waiting for exit, so a child that fills the
                // pipe buffer cannot block while the test waits for it.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }

        [Fact]
        public void RestartsTheTimerServiceOnEachServer()
        {
            var farm = Path.GetTempFileName();
            // Three servers, traced through FarmDescription.Load: APP gets a running timer
            // instance, WFE a stopped instance marked disabled, and SQL, which has no TimerService
            // attribute, gets no instance at all.
            File.WriteAllText(farm, "<Farm><Server Name=\"APP\" TimerService=\"Running\" /><Server Name=\"WFE\" TimerService=\"Disabled\" /><Server Name=\"SQL\" /></Farm>");
            var (exitCode, output) = Run(farm, "-o", "mlstrestartsptimer");
            File.Delete(farm);

            Assert.Equal(0, exitCode);
            Assert.Contains("Restarting Windows SharePoint Services Timer service on server APP...\n" +
                            "The Windows SharePoint Services Timer service is stopping.\n" +
                            "The Windows SharePoint Services Timer service was stopped successfully.\n" +
                            "The Windows SharePoint Services Timer service is starting.\n" +
                            "The Windows SharePoint Services Timer service was started successfully.\n", output);
            Assert.Contains("Restarting Windows SharePoint Services Timer service on server WFE...\n" +
                            "The Windows SharePoint Services Timer service is stopping.\n" +
                            "Can't restart Windows SharePoint Services Timer service. It must be enabled and running.\n", output);
            // SQL has no timer service instance, so no line of the output may name it.
            Assert.DoesNotContain("SQL", output);
            Assert.EndsWith("Operation completed successfully\n", output);
        }

        [Fact]
        public void WrongOptionIsAUsageError()
        {
            var (exitCode, output) = Run(null, "-o", "restart");
            // A Unix process exit status is kept as one byte, so a return of -2 reads here as 256
            // - 2 = 254.
            Assert.Equal(254, exitCode); // -2
            Assert.Contains("Command line error", output);
            Assert.Contains("altarel.exe -o mlstrestartsptimer", output);
        }

        [Fact]
        public void MissingFarmCannotAccessTheObjectModel()
        {
            var (exitCode, output) = Run("/nonexistent/farm.xml", "-o", "mlstrestartsptimer");
            Assert.Equal(255, exitCode); // -1
            // The description file does not exist, so loading the farm cannot succeed, and the
            // output must be exactly this message.
            Assert.Equal("\nCan not access to SharePoint object model\n", output);
        }
    }
}
