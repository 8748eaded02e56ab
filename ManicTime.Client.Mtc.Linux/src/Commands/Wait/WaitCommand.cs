/*
 * Parses a comma-separated list of process ids plus /c, /ca and /t options, polls about once a
 * second until none of those ids belongs to a running process, then hands an optional shell
 * command back to the caller to start. WaitCommandArguments does all parsing and reports a problem
 * through Error, which Execute checks before doing anything else. With a positive timeout the
 * remaining processes are sent SIGKILL each time the timeout elapses, and the stopwatch restarts
 * so a process still listed is tried again one timeout later.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Oblatix.ManicTime.Shared.Helpers;
using Mono.Unix;
using Mono.Unix.Native;

namespace ManicTime.Client.Mtc.Linux.Commands.Wait
{
    public class WaitCommand : ICommand
    {
        public string Info
        {
            get { return "Waits for ManicTime to stop"; }
        }

        public void Help()
        {
            Output.WriteLine(Info);
            Output.WriteLine("Usage: mtc wait <process id list> [/c:<shell command>] [/ca:<shell command args>]");
            Output.WriteLine();
            Output.WriteLine("  <process id list>        Comma-separated id list of processes to wait");
            Output.WriteLine("  /t:<seconds>             Enforce a timeout by killing processes after specified time ");
            Output.WriteLine("  /c:<shell command>       Shell command to execute after wait completes");
            Output.WriteLine("  /ca:<shell command args> Shell command arguments");
            Output.WriteLine();
            Output.WriteLine("Example:  mtc wait 1056,3094");
        }

        public CommandResult Execute(string[] args)
        {
            var arguments = new WaitCommandArguments(args);
            if (!string.IsNullOrEmpty(arguments.Error))
            {
                Output.WriteLine(arguments.Error);
                return new CommandResult(null, true);
            }

            Output.WriteLine("Waiting for ManicTime to stop...");
            var sw = Stopwatch.StartNew();
            // Timeout is 0 when /t was not given; a zero or negative value disables killing
            // because the check below needs a positive span.
            var timeout = TimeSpan.FromSeconds(arguments.Timeout);
            // A fresh process snapshot is taken on each pass; if none of the ids is running at the
            // start, the loop body never runs.
            while (Process.GetProcesses().Select(p => p.Id).Any(id => arguments.ProcessIds.Contains(id)))
            {
                if (timeout > TimeSpan.Zero && sw.Elapsed > timeout)
                {
                    // The list is re-read so only ids alive at this moment are killed; if they all
                    // exited meanwhile, nothing is printed.
                    var processesToKill = Process.GetProcesses().Select(p => p.Id).Where(id => arguments.ProcessIds.Contains(id)).ToArray();
                    if (processesToKill.Any())
                    {
                        Output.WriteLine("Waiting has timed out...");
                        processesToKill.Each(id => KillProcess(id));
                    }
                    // A process still listed after the kill is only retried after another full
                    // timeout, e.g. /t:30 retries every 30 seconds.
                    sw.Restart();
                }

                // Syscall.sleep takes whole seconds, which sets the polling interval.
                Syscall.sleep(1);
            }

            Output.WriteLine("ManicTime is stopped.");

            // ShellCommandArguments stays null when /ca was not given.
            return new CommandResult(arguments.ShellCommand == null ? null
                : new ProcessStartInfo(arguments.ShellCommand, arguments.ShellCommandArguments), false);
        }

        /// <summary>
        /// Failures such as a missing process or lacking permission are caught and printed, so they
        /// do not end the wait loop.
        /// </summary>
        private bool KillProcess(int id)
        {
            Output.WriteLine(string.Format("Killing process with Id {0}...", id));

            try
            {
                // A failing kill syscall returns an error code rather than throwing; it is thrown here.
                UnixMarshal.ThrowExceptionForLastErrorIf(Syscall.kill(id, Signum.SIGKILL));
                Output.WriteLine("Killed.");
                return true;
            }
            catch (Exception ex)
            {
                Output.WriteLine(string.Format("Failed to kill process: {0}", ex.Message));
                return false;
            }
        }
    }

    /// <summary>
    /// Parses positionally: the first entry must be the id list and every later one an option whose
    /// value follows the first colon.
    /// </summary>
    public class WaitCommandArguments
    {
        public WaitCommandArguments(string[] args)
        {
            if (args.Length > 0)
            {
                try
                {
                    // Convert.ToInt32 throws on an entry such as "12a" or the empty one in "1,,2",
                    // so one bad entry rejects the whole list; ProcessIds then stays null and the
                    // final check replaces this message with "Missing process ID list" unless an
                    // option error returns first.
                    ProcessIds = args[0].Split(',').Select(s => Convert.ToInt32(s)).ToArray();
                }
                catch (Exception)
                {
                    Error = "Invalid process ID list";
                }
            }

            // Option errors return immediately, skipping the final id-list check; an empty /ca:
            // simply leaves ShellCommandArguments null.
            foreach (var arg in args.Skip(1))
            {
                if (arg.StartsWith("/c:"))
                {
                    ShellCommand = GetArgumentValue(arg);
                    if (string.IsNullOrEmpty(ShellCommand))
                    {
                        Error = "Invalid shell command";
                        return;
                    }
                }
                else if (arg.StartsWith("/ca:"))
                {
                    ShellCommandArguments = GetArgumentValue(arg);
                }
                else if (arg.StartsWith("/t:"))
                {
                    int timeout;
                    // A bare /t: yields null here, which TryParse rejects just like /t:abc.
                    if (!int.TryParse(GetArgumentValue(arg), out timeout))
                    {
                        Error = "Invalid timeout argument: " + arg;
                        return;
                    }
                    Timeout = timeout;
                }
                else
                {
                    Error = "Invalid command argument: " + arg;
                    return;
                }
            }

            if (ProcessIds == null || ProcessIds.Length == 0)
            {
                Error = "Missing process ID list";
            }
        }

        public string Error { get; private set; }
        public int[] ProcessIds { get; private set; }
        public string ShellCommand { get; private set; }
        public string ShellCommandArguments { get; private set; }
        public int Timeout { get; private set; }

        /// <summary>
        /// Returns the trimmed text after the first colon, or null when there is no colon or only
        /// whitespace follows; e.g. "/c: ls " gives "ls".
        /// </summary>
        static string GetArgumentValue(string arg)
        {
            var i = arg.IndexOf(':');
            if (i != -1)
            {
                var value = arg.Substring(i + 1);
                if (value.Trim() != string.Empty)
                {
                    return value.Trim();
                }
            }

            return null;
        }
    }
}
