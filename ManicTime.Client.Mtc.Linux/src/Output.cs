/*
 * Static fan-out point: every call is forwarded in turn to each IOutput in Outs, so one WriteLine
 * can reach both the console and the application log. Outs starts empty and is filled by startup
 * code; until then writes go nowhere.
 */
using System;
using System.Collections.Generic;
using ManicTime.Client.Mtc.Linux.Outputs;

namespace ManicTime.Client.Mtc.Linux
{
    public static class Output
    {
        static Output()
        {
            Outs = new List<IOutput>();
        }

        public static List<IOutput> Outs { get; private set; }

        public static void WriteLine()
        {
            WriteLine(string.Empty);
        }

        public static void WriteLine(string format, params object[] args)
        {
            EachOutput(o => o.WriteLine(format, args));
        }

        public static void StartBuffer()
        {
            EachOutput(o => o.StartBuffer());
        }

        public static void FlushBuffer()
        {
            EachOutput(o => o.FlushBuffer());
        }
        
        public static void SetConsoleMode(bool consoleMode)
        {
            EachOutput(o => o.SetConsoleMode(consoleMode));
        }

        static void EachOutput(Action<IOutput> action)
        {
            foreach (var o in Outs)
                action(o);
        }
    }
}
