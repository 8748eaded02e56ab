/*
 * Maps a command-line name to one of a fixed set of command types and builds instances through a
 * resolver delegate supplied by the caller. A type's command name is its class name minus a
 * trailing "Command", compared case-insensitively. The factory keeps no instances itself; each
 * Create or CreateAll call goes back to the resolver.
 */
using System;
using System.Linq;
using Oblatix.ManicTime.Shared.Helpers;

namespace ManicTime.Client.Mtc.Linux.Commands
{
    public class CommandFactory
    {
        const string CommandSuffix = "Command";
        readonly Type[] _commandTypes;
        readonly Func<Type, object> _resolveCommand;

        public CommandFactory(Type[] commandTypes, Func<Type, object> resolveCommand)
        {
            _commandTypes = commandTypes;
            _resolveCommand = resolveCommand;
        }

        public ICommand[] CreateAll()
        {
            return _commandTypes.Select(t => (ICommand)_resolveCommand(t)).ToArray();
        }

        /// <summary>
        /// Returns null when no type matches, which callers treat as an unknown command; two types
        /// that yield the same name, in any letter case or namespace, make this throw.
        /// </summary>
        public ICommand Create(string name)
        {
            var matchingTypes = FindCommandTypes(name);
            if (matchingTypes.Length == 0)
            {
                return null;
            }
            if (matchingTypes.Length > 1)
            {
                throw new ArgumentException(string.Format("Multiple commands with name '{0}' found: {1}", name, string.Join(", ", matchingTypes.Select(t => t.FullName))));
            }
            return (ICommand)_resolveCommand(matchingTypes[0]);
        }

        public string GetCommandName(Type commandType)
        {
            // For example, "WaitCommand" has 11 characters, minus the 7 of the suffix leaves
            // "Wait"; types without the suffix get an empty name.
            return commandType.Name.EndsWith(CommandSuffix, StringComparison.OrdinalIgnoreCase) ? commandType.Name.Left(commandType.Name.Length - CommandSuffix.Length) : string.Empty;
        }

        Type[] FindCommandTypes(string name)
        {
            return _commandTypes.Where(t => GetCommandName(t).EqualsIgnoringCase(name)).ToArray();
        }
    }
}
