using System;
using System.Diagnostics;
using Xunit;

namespace AD_test_2.Tests
{
    public class ProgramTests
    {
        // Starts the built program as a user does, in a fresh process a run, with standard input
        // closed and AD_DIRECTORY set for it, and returns what it prints.
        private static string Run(string directory, params string[] args)
        {
            var start = new ProcessStartInfo("mono", "AD_test_2.exe " + string.Join(" ", args))
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            start.EnvironmentVariables["AD_DIRECTORY"] = directory;
            using (var process = Process.Start(start))
            {
                process.StandardInput.Close();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void HelpListsTheSwitchesAndStops()
        {
            string output = Run("", "-h");
            foreach (var example in new[] { "-s:<domain_controller>", "-f:<forest_name>", "-d:<domain_name>", "-u:<user_name>", "-p:<password>" })
            {
                Assert.Contains(example, output);
            }
            Assert.DoesNotContain("Current version", output);
        }
    }
}
