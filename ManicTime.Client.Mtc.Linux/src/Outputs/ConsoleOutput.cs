/*
 * Writes Output lines straight to standard output; buffering and console-mode calls are accepted
 * but ignored, so text appears immediately.
 */
using System;

namespace ManicTime.Client.Mtc.Linux.Outputs
{
    public class ConsoleOutput : IOutput
    {
        public ConsoleOutput()
        {
        }

        public void WriteLine(string format, params object[] args)
        {
            Console.WriteLine(format, args);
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
