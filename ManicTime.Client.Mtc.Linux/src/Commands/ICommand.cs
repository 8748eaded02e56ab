/*
 * Defines the contract every mtc command implements and the result it hands back to Main, which
 * starts ProcessStartInfo after the command returns when it is not null.
 */
using System.Diagnostics;

namespace ManicTime.Client.Mtc.Linux.Commands
{
    public interface ICommand
    {
        string Info { get; }
        void Help();
        CommandResult Execute(string[] args);
    }

    public class CommandResult
    {
        public CommandResult(ProcessStartInfo processStartInfo, bool waitForCloseButton)
        {
            ProcessStartInfo = processStartInfo;
            WaitForCloseButton = waitForCloseButton;
        }

        public ProcessStartInfo ProcessStartInfo { get; private set; }
        public bool WaitForCloseButton { get; private set; }
    }
}
