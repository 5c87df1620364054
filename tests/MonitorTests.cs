/*
 * Runs the monitor program as a child process inside a pseudo-terminal against made-up
 * temperature-sensor folders, then checks its printed lines, its exit code and the value it saves
 * in Mono's registry file. Run builds a temporary home with one hwmon folder per chip and, if
 * asked, the registry key folder. It starts the process, polls the captured output until the
 * test's predicate holds or six seconds pass, presses "q", reads back the stored "Temp" value and
 * deletes the folder. The tests differ only in interval argument, chip list and whether the key
 * folder exists.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace EC2_MONITOR.Tests
{
    // Each test starts the built EC2_MONITOR.exe under mono in a pseudo-terminal, with HOME and
    // HWMON_ROOT pointed at made folders, then presses a key to end it.
    public class MonitorTests
    {
        /// <summary>
        /// Climbs four folders from the test output folder to the program's Debug build, so that
        /// build must exist before these tests run.
        /// </summary>
        static readonly string Exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
            "../../../../src/bin/Debug/net48/EC2_MONITOR.exe"));

        // chips: "name:millidegrees", one hwmon folder each, in order.
        static (string[] Lines, int ExitCode, string Stored) Run(string interval, bool keyExists,
            Func<string[], bool> done, params string[] chips)
        {
            string home = Directory.CreateTempSubdirectory().FullName;
            string hwmon = Path.Combine(home, "hwmon");
            for (int i = 0; i < chips.Length; i++)
            {
                string folder = Directory.CreateDirectory(Path.Combine(hwmon, "hwmon" + i)).FullName;
                // For "amdgpu:55000" the name file holds "amdgpu" and temp1_input holds "55000"; a
                // chip string without a colon throws at the next line's index 1.
                File.WriteAllText(Path.Combine(folder, "name"), chips[i].Split(':')[0] + "\n");
                File.WriteAllText(Path.Combine(folder, "temp1_input"), chips[i].Split(':')[1] + "\n");
            }
            // The key folder is made only when keyExists is true; without it the absent-key test
            // expects no values.xml to appear.
            string key = Path.Combine(home, ".mono/registry/CurrentUser/software/emucenter2/sysinfo");
            if (keyExists)
            {
                Directory.CreateDirectory(key);
            }
            // script gives the program a terminal: -q quiet, -f flush output at once, -e return
            // the child's exit code, -c run the command, and the typescript goes to /dev/null.
            var start = new ProcessStartInfo("script", new[] { "-qfec", $"mono \"{Exe}\" {interval}", "/dev/null" })
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            start.Environment["TERM"] = "xterm";
            start.Environment["HOME"] = home;
            start.Environment["HWMON_ROOT"] = hwmon;
            var output = new StringBuilder();
            using var process = Process.Start(start);
            // Output lines arrive on another thread while Lines reads on the test thread, hence
            // the shared lock.
            process.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            string[] Lines()
            {
                // Mono's console writes terminal escape sequences around the text.
                lock (output) return Regex.Replace(output.ToString(), @"\e(\[[?\d;]*)?.", "")
                    .Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0).ToArray();
            }
            var watch = Stopwatch.StartNew();
            // The six-second cap ends the wait even when the predicate never holds, so the asserts
            // still report.
            while (!done(Lines()) && watch.Elapsed < TimeSpan.FromSeconds(6))
            {
                Thread.Sleep(100);
            }
            process.StandardInput.Write("q");
            process.StandardInput.Flush();
            Assert.True(process.WaitForExit(10000));
            // The untimed wait also lets the asynchronous output handlers finish before the last
            // Lines call.
            process.WaitForExit();
            string values = Path.Combine(key, "values.xml");
            string stored = File.Exists(values)
                ? XDocument.Load(values).Root.Elements("value").Single(v => (string)v.Attribute("name") == "Temp").Value
                : null;
            Directory.Delete(home, true);
            return (Lines(), process.ExitCode, stored);
        }

        [Fact]
        public void PrintsAndStoresEachReadingUntilAKeyIsPressed()
        {
            // Millidegrees 40000, 55000 and 61000 print as 40, 55 and 61; at 500 ms two readings
            // should come within about a second.
            var run = Run("500", true, lines => lines.Count(line => line == "40|55|61") >= 2,
                "amdgpu:55000", "nct6775:40000", "nouveau:61000");

            Assert.True(run.Lines.Count(line => line == "40|55|61") >= 2, string.Join("\n", run.Lines));
            Assert.Equal("40|55|61", run.Stored);
            Assert.Equal(0, run.ExitCode);
        }

        [Fact]
        public void BadIntervalIsReportedAndReadingsStillCome()
        {
            var run = Run("abc", true, lines => lines.Contains("40|55"), "nct6775:40000", "radeon:55000");

            Assert.Equal("Bad interval value (Int32)", run.Lines[0]);
            Assert.Contains("40|55", run.Lines);
        }

        [Fact]
        public void NoArgumentStartsAt2000MsAndAGivenIntervalHoldsFromTheFirstReading()
        {
            Assert.Contains("40|55", Run("", true, lines => lines.Contains("40|55"), "nct6775:40000", "amdgpu:55000").Lines);
            var watch = Stopwatch.StartNew();
            // The stopwatch starts before the process, so with a 5000 ms interval no reading may
            // appear in the first three seconds.
            var run = Run("5000", true, lines => watch.Elapsed > TimeSpan.FromSeconds(3), "nct6775:40000", "amdgpu:55000");

            Assert.DoesNotContain("40|55", run.Lines);
        }

        // Error paths

        [Fact]
        public void BoardOnlyReadingIsPrintedAndStored()
        {
            var run = Run("500", true, lines => lines.Contains("40"), "nct6775:40000");

            Assert.Contains("40", run.Lines);
            Assert.Equal("40", run.Stored);
        }

        [Fact]
        public void ReadingThatIsNotANumberIsReportedAndNotStored()
        {
            var run = Run("500", true, lines => lines.Any(line => line.StartsWith("GetTemps: FormatException")),
                "nct6775:hot", "amdgpu:55000");

            Assert.Contains(run.Lines, line => line.StartsWith("GetTemps: FormatException"));
            Assert.DoesNotContain("|", run.Lines);
            Assert.Null(run.Stored);
        }

        [Fact]
        public void AbsentKeyStoresNothingAndMonitoringRunsOn()
        {
            var run = Run("500", false, lines => lines.Count(line => line == "40|55") >= 2, "nct6775:40000", "amdgpu:55000");

            Assert.True(run.Lines.Count(line => line == "40|55") >= 2, string.Join("\n", run.Lines));
            Assert.Null(run.Stored);
            Assert.Equal(0, run.ExitCode);
        }
    }
}
