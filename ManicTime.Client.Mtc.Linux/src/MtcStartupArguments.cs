/*
 * Leading entries starting with "/" are skipped; the first other entry becomes Command and
 * everything after it CommandArgs.
 */
using System.Linq;

namespace ManicTime.Client.Mtc.Linux
{
    public class MtcStartupArguments
    {
        public MtcStartupArguments(string[] args)
        {
            AllArguments = args;
            var i = 0;
            foreach (var arg in args)
            {
                i++;

                // skip options
                if (arg.StartsWith("/"))
                {
                    continue;
                }

                Command = arg;
                // i already counts the command itself, so for "/x wait 12 /t:5" Command is "wait"
                // and CommandArgs is ["12", "/t:5"]; with no command both stay null.
                CommandArgs = args.Skip(i).ToArray();
                break;
            }
        }

        public bool Ui { get; set; }
        public string Command { get; set; }
        public string[] CommandArgs { get; set; }
        public string[] AllArguments { get; set; }
    }
}
