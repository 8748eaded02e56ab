/*
 * Tests the argument handling of the command-line program: picking the command out of the startup
 * arguments, parsing and validating the wait command's arguments, and matching command types to
 * names.
 */
using System;
using ManicTime.Client.Mtc.Linux;
using ManicTime.Client.Mtc.Linux.Commands;
using ManicTime.Client.Mtc.Linux.Commands.Help;
using ManicTime.Client.Mtc.Linux.Commands.Wait;
using Xunit;

namespace Tests.Mtc
{
    public class MtcArgumentTests
    {
        [Fact]
        public void OptionsBeforeTheCommandAreSkippedAndTheRestGoesToIt()
        {
            // Options starting with "/" before the command are skipped; every argument after the
            // command, options included, goes to the command, and options alone give a null
            // command.
            var args = new MtcStartupArguments(new[] { "/x", "wait", "12", "/t:5" });
            Assert.Equal("wait", args.Command);
            Assert.Equal(new[] { "12", "/t:5" }, args.CommandArgs);
            Assert.Null(new MtcStartupArguments(new[] { "/x" }).Command);
        }

        [Fact]
        public void WaitArgumentsAreParsed()
        {
            // The ids are a comma list; /t takes a number, /c is trimmed, and an empty /ca gives
            // null arguments.
            var args = new WaitCommandArguments(new[] { "12,34", "/t:5", "/c: ls ", "/ca:" });
            Assert.Null(args.Error);
            Assert.Equal(new[] { 12, 34 }, args.ProcessIds);
            Assert.Equal(5, args.Timeout);
            Assert.Equal("ls", args.ShellCommand);
            Assert.Null(args.ShellCommandArguments);
            // A blank shell command is an error, and a non-numeric timeout is reported with the
            // argument exactly as given.
            Assert.Equal("Invalid shell command", new WaitCommandArguments(new[] { "1", "/c: " }).Error);
            Assert.Equal("Invalid timeout argument: /t:1x", new WaitCommandArguments(new[] { "x", "/t:1x" }).Error);
        }

        [Fact]
        public void CommandNamesMatchWithoutSuffixAndIgnoringCase()
        {
            // HelpCommand is created with one null constructor argument and the others with none;
            // "WAIT" finds WaitCommand, so names ignore case.
            var factory = new CommandFactory(new[] { typeof(WaitCommand), typeof(HelpCommand), typeof(CommandResult) }, t => Activator.CreateInstance(t, new object[t == typeof(HelpCommand) ? 1 : 0]));
            Assert.IsType<WaitCommand>(factory.Create("WAIT"));
            // CommandResult is given an empty name, so asking for it by its full type name finds
            // nothing.
            Assert.Equal(string.Empty, factory.GetCommandName(typeof(CommandResult)));
            Assert.Null(factory.Create("CommandResult"));
            // Registering the same command type twice makes Create throw.
            Assert.Throws<ArgumentException>(() => new CommandFactory(new[] { typeof(WaitCommand), typeof(WaitCommand) }, Activator.CreateInstance).Create("wait"));
        }
    }
}
