/*
 * Prints either the usage of one named command or a listing of the other commands with their
 * one-line Info, using the shared CommandFactory to find and build them. Console mode is switched
 * on and all text is wrapped in StartBuffer/FlushBuffer.
 */
using System.Linq;

namespace ManicTime.Client.Mtc.Linux.Commands.Help
{
    public class HelpCommand : ICommand
    {
        readonly CommandFactory _commandFactory;

        public HelpCommand(CommandFactory commandFactory)
        {
            _commandFactory = commandFactory;
        }

        public string Info
        {
            get { return "Displays help for selected command"; }
        }

        public void Help()
        {
            Output.WriteLine("usage: mtc help <command>");
        }

        public CommandResult Execute(string[] args)
        {
            Output.SetConsoleMode(true);
            Output.StartBuffer();
            // A missing or unknown command name falls back to the general listing rather than an
            // error.
            var command = args == null || args.Length == 0 ? null : _commandFactory.Create(args[0]);
            if (command == null)
            {
                DisplayHelp();
            }
            else
            {
                command.Help();
            }
            Output.FlushBuffer();
            return new CommandResult(null, true);
        }

        public void DisplayHelp()
        {
            Output.WriteLine("usage: mtc <command> [<args>]");
            Output.WriteLine();
            Output.WriteLine("Available commands:");
            // Every command is constructed just to read its Info, and this help command is left
            // out of its own list.
            var commands = _commandFactory.CreateAll().Where(c => c.GetType() != GetType()).ToArray();
            foreach (var c in commands)
            {
                Output.WriteLine("  {0, -10} {1}", _commandFactory.GetCommandName(c.GetType()).ToLowerInvariant(), c.Info);
            }
            Output.WriteLine();
            Output.WriteLine("Run 'mtc help <command>' for more help on each command.");
        }
    }
}
