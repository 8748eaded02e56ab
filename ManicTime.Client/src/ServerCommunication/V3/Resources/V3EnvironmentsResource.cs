/*
 * Wraps an array of environments, each converted by V3EnvironmentGetResource.Create and kept in
 * input order.
 */
using System.Linq;
using Shared.Storage.Timelines.Diagnostics;

namespace ManicTime.Client.ServerCommunication.V3.Resources
{
    public class V3EnvironmentsResource
    {
        public V3EnvironmentsResource()
        {
        }

        public V3EnvironmentGetResource[] Environments { get; set; }

        public static V3EnvironmentsResource Create(TimelineEnvironment[] timelineEnvironments)
        {
            return new V3EnvironmentsResource()
            {
                Environments = timelineEnvironments.Select(V3EnvironmentGetResource.Create).ToArray(),
            };
        }
    }
}
