/*
 * Registers the tag combination services as single instances: their event subjects, the list
 * database and cache, the server list services and scheduler, and two start-up services.
 */
using System.Reactive.Subjects;
using Autofac;
using ManicTime.Client.TagCombinations.ServerTagCombinations;
using Oblatix.ManicTime.Shared.StartupServices;
using Shared.Storage.Caching;

namespace ManicTime.Client.TagCombinations
{
	public class TagCombinationsModule : Module
	{
		protected override void Load(ContainerBuilder builder)
		{
			// One subject per kind of event: the classes that publish take it as an observer, the ones that listen
			// as an observable.
			builder.RegisterInstance(new Subject<TagCombinationListSaved>()).AsImplementedInterfaces();
			builder.RegisterInstance(new Subject<CachedValueUpdated<int, TagCombinationList>>()).AsImplementedInterfaces();
			// Main subscribes to this subject and to the cache subject above, so both must stay
			// registered as observables.
			builder.RegisterInstance(new Subject<ServerTagCombinationListSynchronizationStatusChanged>()).AsImplementedInterfaces();

			builder.RegisterType<TagCombinationListDatabase>().As<ITagCombinationListDatabase>().SingleInstance();
			builder.RegisterType<TagCombinationListCache>().SingleInstance();
			// The cache start-up service is registered before the scheduler's, so it starts first
			// and is stopped last.
			builder.RegisterType<TagCombinationListCacheStartupService>().As<IStartupService>().SingleInstance();
			builder.RegisterType<ServerTagCombinationListService>().SingleInstance();
			builder.RegisterType<ServerTagCombinationListSynchronizationService>().SingleInstance();
			builder.RegisterType<ServerTagCombinationListSynchronizationScheduler>().SingleInstance();
			builder.RegisterType<ServerTagCombinationListSynchronizationSchedulerStartupService>().As<IStartupService>().SingleInstance();
		}
	}
}
