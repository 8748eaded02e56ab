/*
 * Registers the synchronization types with Autofac.
 */
using Autofac;
using Oblatix.ManicTime.Shared.StartupServices;

namespace ManicTime.Client.Synchronization
{
	public class SynchronizationModule : Module
	{
		protected override void Load(ContainerBuilder builder)
		{
			builder.RegisterType<Storage.Synchronization.TimelineSynchronizationFactory>().SingleInstance();
			builder.RegisterType<LocalTimelineSynchronizationDatabase>();
			builder.RegisterType<TimelineSynchronizationService>();
			// The service and the scheduler are single instances, so the startup service and the
			// scheduler share one sync service and one set of timers and entries.
			builder.RegisterType<ServerSynchronizationService>().SingleInstance();
			builder.RegisterType<ServerSynchronizationScheduler>().SingleInstance();

			builder.RegisterType<LocalTimelineSynchronizationDatabase>().As<ILocalTimelineSynchronizationDatabase>();
			builder.RegisterType<WebRemoteTimelineSynchronizationDatabase>().As<IRemoteTimelineSynchronizationDatabase>();
			builder.RegisterType<TimelineMasterAndReplicaChanger>().SingleInstance();
			// Both startup services are registered as IStartupService, so resolving all startup
			// services yields each of them.
			builder.RegisterType<ServerSynchronizationStartupService>().As<IStartupService>().SingleInstance();
			builder.RegisterType<TimelineMasterAndReplicaChangeService>().As<IStartupService>().SingleInstance();
			builder.RegisterType<Storage.SslCertificates.SslCertificateExceptionDatabase>().As<Storage.SslCertificates.ISslCertificateExceptionDatabase>().SingleInstance();
		}
	}
}
