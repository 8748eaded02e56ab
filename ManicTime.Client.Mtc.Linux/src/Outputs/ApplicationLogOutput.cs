/*
 * Sends every Output line to the application log as an info entry; buffering and console mode mean
 * nothing for a log, so those calls do nothing.
 */
using Oblatix.ManicTime.Shared.Logging;

namespace ManicTime.Client.Mtc.Linux.Outputs
{
    public class ApplicationLogOutput : IOutput
    {
        public ApplicationLogOutput()
        {
        }

        public void WriteLine(string format, params object[] args)
        {
            ApplicationLog.WriteInfo(format, args);
        }

        public void StartBuffer()
        {
        }

        public void FlushBuffer()
        {
        }

        public void SetConsoleMode(bool consoleMode)
        {
        }
    }
}
