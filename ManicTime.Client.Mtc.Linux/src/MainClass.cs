/*
 * Program entry point: splits the raw arguments into a command name and its arguments, sets up
 * console and log output plus settings, builds an Autofac container from this assembly's modules,
 * then runs the chosen command, defaulting to help. A process named in the command's result is
 * started only after the command returns. Errors from setup or the command are logged and
 * summarised on the output; the outer catch covers argument parsing and failures inside that
 * handler, writing the full exception text.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using Autofac;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Ioc;
using Oblatix.ManicTime.Shared.Ioc.Autofac;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.SystemInformation;
using ManicTime.Client.Mtc.Linux.Commands;
using ManicTime.Client.Mtc.Linux.Outputs;

namespace ManicTime.Client.Mtc.Linux
{
    class MainClass
    {
        public static void Main(string[] args)
        {
            try
            {
                var mtcArgs = new MtcStartupArguments(args);
                try
                {
                    InitializeOutputAndSettings(mtcArgs);

                    CommandResult result = null;
                    Output.WriteLine();

                    var serviceLocator = ConfigureServiceLocator(Assembly.GetExecutingAssembly());
                    // With no non-option argument Command is null, so help runs and lists the
                    // commands.
                    var commandName = mtcArgs.Command ?? "help";
                    var commandFactory = serviceLocator.GetInstance<CommandFactory>();
                    var command = commandFactory.Create(commandName);
                    if (command == null)
                    {
                        // Reached when no registered type's name matches the given text.
                        Output.WriteLine("'{0}' is not a valid command.", mtcArgs.Command);
                    }
                    else
                    {
                        result = command.Execute(mtcArgs.CommandArgs);
                        // For example, wait with /c: yields a ProcessStartInfo for the shell
                        // command, started only once the waited processes are gone.
                        if (result != null && result.ProcessStartInfo != null)
                        {
                            StartProcess(result.ProcessStartInfo);
                        }
                        Output.WriteLine();
                    }
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);

                    // Buffered so the message and log path are emitted as one block on outputs
                    // that support buffering.
                    Output.StartBuffer();
                    Output.WriteLine("Error executing command: {0}", ex.Message);
                    Output.WriteLine("See log for more details: {0}", ApplicationLog.FilePath);
                    Output.FlushBuffer();
                }
            }
            catch (Exception ex)
            {
                Output.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// A start failure is only logged, so a bad /c command does not reach the error message
        /// printed by Main.
        /// </summary>
        private static void StartProcess(ProcessStartInfo start)
        {
            if (start == null)
            {
                return;
            }

            try
            {
                ApplicationLog.WriteInfo("Starting {0} {1}", start.FileName, start.Arguments);
                Process.Start(start);
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }
        }

        /// <summary>
        /// Order matters: console output is added first so early lines reach the screen, and the
        /// log is initialised from settings before ApplicationLogOutput is added, after which every
        /// Output line also goes to Mtc.log.
        /// </summary>
        private static void InitializeOutputAndSettings(MtcStartupArguments args)
        {
            Output.Outs.Add(new ConsoleOutput());
            SystemInfo.Current = new WindowsSystemInfo(args.AllArguments, null, null, null);

            var settings = InitGlobalAppSettings();
            ApplicationLog.Initialize(settings.GetSnapshot(), "Mtc.log");
            Output.Outs.Add(new ApplicationLogOutput());
            ApplicationLog.WriteStartupInfo();
        }

        /// <summary>
        /// The container registers itself through a closure over the local variable, which is only
        /// assigned after Build, so resolving it earlier would give null. Modules in the given
        /// assemblies, such as MtcModule, add the commands and CommandFactory.
        /// </summary>
        static IServiceLocator ConfigureServiceLocator(params Assembly[] assemblies)
        {
            var builder = new ContainerBuilder();
            builder.Register(c => new AutofacServiceLocator(c.Resolve<IComponentContext>())).As<IServiceLocator>().InstancePerLifetimeScope();
            assemblies.Each(a => builder.RegisterAssemblyModules(a));
            IContainer container = null;
            builder.Register(c => container);
            container = builder.Build();
            return container.Resolve<IServiceLocator>();
        }

        /// <summary>
        /// Defaults are committed before the settings are returned, so the snapshot taken for
        /// ApplicationLog already contains them.
        /// </summary>
        static GlobalAppSettings InitGlobalAppSettings()
        {
            var settings = new GlobalAppSettings(System.IO.Path.Combine(Paths.ApplicationDir, "ManicTimeTrackerSettings.json"));
            using (var updater = settings.GetUpdater())
            {
                updater.UpdateDefault("paths.dataDir",
                    System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "manictime"));
                updater.UpdateDefault("reporting.enabled", true);
                updater.UpdateDefault("activityReport.enabled", true);
                updater.UpdateDefault("plugins.cacheEnabled", false);
                updater.UpdateDefault("automaticVersionCheck.enabled", true);
                updater.UpdateDefault("tracking.trackPrivateBrowsing", false);
                updater.Commit();
            }
            return settings;
        }
    }
}
