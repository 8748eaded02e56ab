/*
 * Destination contract behind Output; each implementation receives every forwarded call.
 */
namespace ManicTime.Client.Mtc.Linux.Outputs
{
    public interface IOutput
    {
        void WriteLine(string format, params object[] args);
        void StartBuffer();
        void FlushBuffer();
        void SetConsoleMode(bool consoleMode);
    }
}
