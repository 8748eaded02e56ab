/*
 * Runs the client as a console process. It reads the settings file, sets up logging and builds the
 * Autofac container, then echoes synchronization and cache events to the console and log, starts
 * every start-up service, blocks until asked to stop, and stops those services. Every helper here
 * resolves from the one container. The using blocks dispose the subscriptions first and the
 * container last, so the container outlives them. The subscriptions exist before any service
 * starts, so events from the services' first runs are seen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Autofac;
using ManicTime.Client.ServerCommunication;
using ManicTime.Client.Synchronization;
using ManicTime.Client.TagCombinations;
using ManicTime.Client.TagCombinations.ServerTagCombinations;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.DeviceInformation;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.StartupServices;
using Shared.Storage.Caching;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.Databases.Sql;
using Shared.Storage.DocumentDb;
using Shared.Storage.SQLite;
using Shared.Storage.SQLite.Sequences;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.Caching;
using Shared.Storage.Timelines.Diagnostics;

namespace ManicTime.Client
{
	public class MainClass
	{
		/// <summary>
		/// The only argument is the settings file. Runs the client's services until Enter, the end of input or Ctrl+C.
		/// </summary>
		public static void Main(string[] args)
		{
			// Settings are loaded before logging because ApplicationLog.Initialize takes a
			// snapshot of them.
			var settings = InitGlobalAppSettings(args[0]);
			ApplicationLog.Initialize(settings.GetSnapshot(), "Client.log");
			ApplicationLog.WriteInfo("Starting client with settings {0}", args[0]);

			// Each subscription turns one event into a console and log line. The timeline one adds
			// change counts when a sync completed, and the innermost exception message otherwise.
			using (var container = BuildContainer(settings))
			using (container.Resolve<ServerSynchronizationService>().Observe().Subscribe(s => WriteLine("Timeline {0}: {1}{2}", s.ServerTimeline.GetUniqueKey(), s.ChangeType,
				s.ChangeType == TimelineStatusChangeType.Completed ? " " + DescribeTimelines(container, s.ServerTimeline) : Describe(s.Exception))))
			using (container.Resolve<IObservable<ServerTagCombinationListSynchronizationStatusChanged>>().Subscribe(s => WriteLine("Tag combination list: {0}{1}", s.ChangeType, Describe(s.Exception))))
			using (container.Resolve<IObservable<CachedValueUpdated<int, TagCombinationList>>>().Subscribe(u => WriteLine("Tag combination list {0} cached: {1}", u.Key,
				u.NewValue == null ? "removed" : string.Join("; ", u.NewValue.TagCombinations.Select(tc => string.Join(", ", tc.Tags))))))
			{
				var startupServices = StartServices(container);
				WriteLine("Client started with data in {0}. Press Enter to stop.", settings.GetSnapshot().DataDir());

				// One event gathers all three ways of stopping, so the main thread waits in a
				// single place.
				var stop = new ManualResetEventSlim();
				Console.CancelKeyPress += (sender, e) =>
				{
					// Cancelling the Ctrl+C event keeps the process from ending at once, so the
					// services below still get stopped.
					e.Cancel = true;
					stop.Set();
				};
				// ReadLine also returns at the end of input, which stops the client just as Enter
				// does. As a background thread it does not keep the process alive once Main
				// returns.
				new Thread(() =>
				{
					Console.ReadLine();
					stop.Set();
				}) { IsBackground = true }.Start();
				stop.Wait();

				// Stopped in reverse order of starting.
				foreach (var service in startupServices.AsEnumerable().Reverse())
					service.StopAsync(CancellationToken.None).GetAwaiter().GetResult();
				WriteLine("Client stopped.");
			}
		}

		/// <summary>
		/// The client's services: SQLite storage with the client database and its updater, documents, timelines, this
		/// device's information, the server HTTP factory, and the modules of this assembly.
		/// </summary>
		public static IContainer BuildContainer(GlobalAppSettings settings)
		{
			var builder = new ContainerBuilder();
			builder.RegisterInstance(settings);
			builder.RegisterSQLiteStorage();
			// The connection string is read from a fresh settings snapshot on every resolve rather
			// than captured once.
			Func<IComponentContext, string> getConnectionString = c => settings.GetSnapshot().GetSQLiteConnectionString("Client", "SQLite");
			builder.RegisterDatabaseUpdater(getConnectionString, "Client",
				new SqlScriptDatabaseVersionUpdater(new Version(1, 0, 0, 0), SequenceScripts.V1_0_0_0),
				new SqlScriptDatabaseVersionUpdater(new Version(1, 1, 0, 0), DocumentScripts.V1_0_0_0));
			builder.Register(c => new DocumentDatabase(c.Resolve<ISqlDatabaseProvider>().GetDatabase(getConnectionString(c)))).SingleInstance();
			builder.RegisterType<TimelineCache>().AsSelf().As<ITimelineCache>().SingleInstance();
			// TimelineService is registered before the assembly modules, so Autofac lists it ahead
			// of their start-up services and StartServices starts it first.
			builder.RegisterType<TimelineService>().As<ITimelineService>().As<IStartupService>().SingleInstance();
			builder.RegisterType<TimelineLockService>().SingleInstance();
			builder.RegisterType<TimelineEnvironmentDatabase>().SingleInstance();
			builder.RegisterType<DeviceInfoReader>().As<IDeviceInfoReader>().SingleInstance();
			builder.RegisterType<ServerHttpClientFactory>().SingleInstance();
			// Loads every Autofac module of this assembly, such as TagCombinationsModule with its
			// subjects and start-up services.
			builder.RegisterAssemblyModules(typeof(MainClass).Assembly);
			return builder.Build();
		}

		/// <summary>
		/// Starts each start-up service in registration order; each is made only when its turn comes, so the database
		/// is up to date before the services that use it.
		/// </summary>
		public static List<IStartupService> StartServices(IContainer container)
		{
			var started = new List<IStartupService>();
			foreach (var service in container.Resolve<IEnumerable<Lazy<IStartupService>>>())
			{
				// A start that throws ends the loop and the exception reaches Main, so later
				// services are neither created nor started.
				service.Value.StartAsync(CancellationToken.None).GetAwaiter().GetResult();
				// Only services whose start returned are listed, and Main stops exactly these.
				started.Add(service.Value);
			}
			return started;
		}

		static GlobalAppSettings InitGlobalAppSettings(string settingsFilePath)
		{
			var settings = new GlobalAppSettings(settingsFilePath);
			using (var updater = settings.GetUpdater())
			{
				// Sets the default of paths.dataDir to a "manictime" folder inside the user's
				// application data folder.
				updater.UpdateDefault("paths.dataDir",
					System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "manictime"));
				updater.Commit();
			}
			return settings;
		}

		static string DescribeTimelines(IContainer container, SettingsServerTimeline serverTimeline)
		{
			// Picks the cached timelines whose schema type name equals the server timeline's
			// schema name. A timeline with no private change log counts 0 private changes, giving
			// for example "X has 12 public and 0 private changes".
			return string.Join(", ", container.Resolve<ITimelineCache>().Timelines
				.Where(t => t.Schema.Type.Name == serverTimeline.SchemaName)
				.Select(t => string.Format("{0} has {1} public and {2} private changes", t.Name, t.PublicChangeLog.Changes.Length, t.PrivateChangeLog?.Changes.Length ?? 0)));
		}

		static string Describe(Exception exception)
		{
			// GetBaseException gives the innermost exception. The leading space lets callers
			// append the message straight after other text, and null adds nothing.
			return exception == null ? "" : " " + exception.GetBaseException().Message;
		}

		static void WriteLine(string format, params object[] args)
		{
			// Every status line goes to both the console and the application log with the same
			// format.
			Console.WriteLine(format, args);
			ApplicationLog.WriteInfo(format, args);
		}
	}
}
