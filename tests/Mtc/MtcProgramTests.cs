/*
 * Runs the built program through dotnet as a separate process and checks what it prints, the
 * settings file it writes next to its own assembly, and the log in its data directory. Each test
 * gets a fresh temporary directory as its config home. The settings file is deleted before and
 * after every test, so each run starts without saved settings unless the test writes one first.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading;
using ManicTime.Client.Mtc.Linux;
using Xunit;

namespace Tests.Mtc
{
    /// <summary>
    /// Runs the built mtc program as a user does; one class, so the runs share the settings file beside it in turn.
    /// </summary>
    public class MtcProgramTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for every test, so each test gets its own temporary
        /// directory, which Dispose removes.
        /// </summary>
        readonly string _configDir = Directory.CreateTempSubdirectory("mtc").FullName;
        static readonly string ProgramPath = typeof(MtcStartupArguments).Assembly.Location;
        /// <summary>
        /// The settings file sits beside the program assembly, not in the temporary directory, so
        /// every run uses the same file.
        /// </summary>
        static readonly string SettingsPath = Path.Combine(Path.GetDirectoryName(ProgramPath), "ManicTimeTrackerSettings.json");

        public MtcProgramTests()
        {
            File.Delete(SettingsPath);
        }

        public void Dispose()
        {
            File.Delete(SettingsPath);
            Directory.Delete(_configDir, true);
        }

        string Run(params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(ProgramPath);
            foreach (var arg in args)
                start.ArgumentList.Add(arg);
            // The config home points at the test's directory; the program's default data directory
            // is derived from it.
            start.Environment["XDG_CONFIG_HOME"] = _configDir;
            using var process = Process.Start(start);
            // Output is read to the end before waiting, so the process cannot block on a full
            // output pipe.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        [Fact]
        public void NoArgumentsAndHelpListTheCommands()
        {
            // Running with no arguments prints the same command list as help, and help does not
            // list itself.
            foreach (var output in new[] { Run(), Run("help") })
            {
                Assert.Contains("usage: mtc <command> [<args>]", output);
                Assert.Contains("  wait       Waits for ManicTime to stop", output);
                Assert.DoesNotContain("  help ", output);
            }
        }

        [Fact]
        public void HelpWaitShowsTheWaitHelp()
        {
            var output = Run("help", "wait");
            Assert.Contains("Usage: mtc wait <process id list>", output);
            Assert.DoesNotContain("Available commands:", output);
        }

        [Fact]
        public void UnknownCommandIsReported()
        {
            Assert.Contains("'x' is not a valid command.", Run("x"));
        }

        [Fact]
        public void WaitKillsAfterTimeoutThenStartsTheShellCommand()
        {
            // The sleeping process is killed when the one-unit timeout runs out; the second id is
            // one the test expects no running process to have.
            using var sleeper = Process.Start("sleep", "60");
            var marker = Path.Combine(_configDir, "done");
            var output = Run("wait", sleeper.Id + ",999999", "/t:1", "/c:touch", "/ca:" + marker);
            Assert.Contains("Killing process with Id " + sleeper.Id, output);
            Assert.Contains("ManicTime is stopped.", output);
            Assert.True(sleeper.WaitForExit(5000));
            // The shell command may finish after the program exits, so the test polls for the
            // marker file for up to five seconds.
            for (var i = 0; i < 50 && !File.Exists(marker); i++)
                Thread.Sleep(100);
            Assert.True(File.Exists(marker));
        }

        [Theory]
        [InlineData("Missing process ID list")]
        [InlineData("Missing process ID list", "12,,x")]
        [InlineData("Invalid timeout argument: /t:x", "1", "/t:x")]
        [InlineData("Invalid command argument: /q", "1", "/q")]
        public void WaitWithBadInputPrintsItsError(string error, params string[] args)
        {
            // Each case's arguments follow "wait"; every case must print its error and stop before
            // waiting.
            var output = Run(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Prepend(args, "wait")));
            Assert.Contains(error, output);
            Assert.DoesNotContain("Waiting for ManicTime to stop", output);
        }

        [Fact]
        public void DefaultsAreWrittenAndEveryLineAlsoGoesToTheLog()
        {
            // With no settings file, the defaults are written, with the data directory under the
            // config home's manictime folder, and every printed line is also logged with an INFO
            // prefix.
            Run("help");
            var dataDir = Path.Combine(_configDir, "manictime");
            using (var settings = JsonDocument.Parse(File.ReadAllText(SettingsPath)))
            {
                Assert.Equal(dataDir, settings.RootElement.GetProperty("paths.dataDir").GetString());
                Assert.True(settings.RootElement.GetProperty("reporting.enabled").GetBoolean());
                Assert.False(settings.RootElement.GetProperty("tracking.trackPrivateBrowsing").GetBoolean());
            }
            var log = File.ReadAllText(Path.Combine(dataDir, "Mtc.log"));
            Assert.Contains("INFO usage: mtc <command> [<args>]", log);
            Assert.Contains("INFO   wait       Waits for ManicTime to stop", log);
        }

        [Fact]
        public void SettingsAlreadyInTheFileAreKept()
        {
            var dataDir = Path.Combine(_configDir, "own");
            // Values already in the file are kept, missing defaults such as activityReport.enabled
            // are added, and the log goes to the configured data directory.
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(new System.Collections.Generic.Dictionary<string, object> { ["paths.dataDir"] = dataDir, ["reporting.enabled"] = false }));
            Run("x");
            using var settings = JsonDocument.Parse(File.ReadAllText(SettingsPath));
            Assert.Equal(dataDir, settings.RootElement.GetProperty("paths.dataDir").GetString());
            Assert.False(settings.RootElement.GetProperty("reporting.enabled").GetBoolean());
            Assert.True(settings.RootElement.GetProperty("activityReport.enabled").GetBoolean());
            Assert.Contains("'x' is not a valid command.", File.ReadAllText(Path.Combine(dataDir, "Mtc.log")));
        }
    }
}
