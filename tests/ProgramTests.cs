using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Xunit;

namespace AD_test_2.Tests
{
    public class ProgramTests
    {
        // The sample directory of the stand-in, stubs/directory.txt, copied beside the program.
        private const string Sample = "directory.txt";

        // Starts the built program as a user does, in a fresh process a run, with standard input
        // closed and AD_DIRECTORY set for it, and returns what it prints.
        private static string Run(string directory, params string[] args)
        {
            // Arguments are joined with single spaces and not quoted, so an argument that contains
            // a space reaches the program as two.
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
                // Closing input at once means any read from the console gets end of stream instead
                // of blocking the test.
                process.StandardInput.Close();
                // Reading to the end before WaitForExit matters: waiting first can block for good
                // once the program fills the output pipe.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void HelpListsTheSwitchesAndStops()
        {
            // Help runs with no directory at all; the test checks that each switch's usage appears
            // and that the version line does not.
            string output = Run("", "-h");
            foreach (var example in new[] { "-s:<domain_controller>", "-f:<forest_name>", "-d:<domain_name>", "-u:<user_name>", "-p:<password>" })
            {
                Assert.Contains(example, output);
            }
            Assert.DoesNotContain("Current version", output);
        }

        private static int CountOf(string line, string output)
        {
            // Multiline lets ^ and $ match at each line break, so the text must fill a whole line,
            // and Escape keeps the dots in domain names literal. For example, the line for
            // eu.corp.example does not count as the line for corp.example.
            return Regex.Matches(output, "^" + Regex.Escape(line) + "$", RegexOptions.Multiline).Count;
        }

        [Fact]
        public void NoSwitchesListsTheForestAndTrustsAndCountsEachDomainOnce()
        {
            string output = Run(Sample);
            Assert.Contains("Current domain - \"corp.example\"", output);
            Assert.Contains("Current forest - \"corp.example\"", output);
            Assert.Contains("dc1.corp.example", output);
            Assert.Contains("dc-hq.corp.example", output);
            // The \n ties the count to the line right after this heading, so the 2 must belong to
            // the forest's trust listing.
            Assert.Contains("Get all trust relationship from current forest\nDomains count - 2", output);
            foreach (var domain in new[] { "corp.example", "eu.corp.example", "partner.example", "other.example" })
            {
                Assert.Equal(1, CountOf("Get count user from domain " + domain, output));
            }
            // Four domains, each counted once, should give exactly four result lines.
            Assert.Equal(4, Regex.Matches(output, "Result - 0").Count);
        }

        [Fact]
        public void ControllerSwitchReachesItsForestWithoutShowingHelp()
        {
            string output = Run(Sample, "-s:dc-hq.corp.example");
            // -s is a valid switch, so the usage text must not appear.
            Assert.DoesNotContain("Command-line arguments", output);
            Assert.Contains("Get domains by controller name\nDomains count - 2", output);
            Assert.Equal(1, CountOf("Get count user from domain eu.corp.example", output));
        }

        [Fact]
        public void ForestSwitchListsItsDomains()
        {
            string output = Run(Sample, "-f:partner.example");
            Assert.Contains("Get domains by forest name\nDomains count - 1", output);
            Assert.Equal(1, CountOf("Get count user from domain partner.example", output));
        }

        [Fact]
        public void DomainSwitchCountsThatDomain()
        {
            string output = Run(Sample, "-d:eu.corp.example");
            Assert.Contains("Get domain by name", output);
            Assert.Equal(1, CountOf("Get count user from domain eu.corp.example", output));
            Assert.Contains("Result - 0", output);
        }

        [Fact]
        public void UserNeedsAPasswordBeforeAnyLookup()
        {
            // Given a user name and no password, the program must stop before any domain lookup.
            string output = Run(Sample, "-u:bob");
            Assert.Contains("Password is empty.", output);
            Assert.DoesNotContain("Get domain", output);

            output = Run(Sample, "-u:bob", "-p:secret", "-d:corp.example");
            Assert.Contains("Username - bob", output);
            Assert.DoesNotContain("Password is empty.", output);
            Assert.Equal(1, CountOf("Get count user from domain corp.example", output));
        }

        [Fact]
        public void DirectoryErrorsAreReported()
        {
            Assert.Contains("ActiveDirectoryOperationException", Run(""));
            // No domain in the sample lists nowhere.example as a controller, so a server-context
            // GetForest throws ActiveDirectoryServerDownException.
            Assert.Contains("ActiveDirectoryServerDownException", Run(Sample, "-s:nowhere.example"));
            // GetDomain finds no domain record with this name and puts the quoted name in its
            // not-found message.
            Assert.Contains("\"nowhere.example\" does not exist", Run(Sample, "-d:nowhere.example"));
        }
    }
}
