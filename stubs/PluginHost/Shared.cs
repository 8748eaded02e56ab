// Stand-in of the plug-in host's shared types: the members that plug-ins call, nothing more.
using System;
using System.Collections.Generic;

namespace Finkit.ManicTime.Shared.DocumentTracking
{
    public enum DocumentTypes
    {
        WebSite
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class UrlHelper
    {
        /// <summary>
        /// Parses an address as a browser shows it; one without a scheme is taken as http.
        /// </summary>
        public static Uri ExtractUrl(string url)
        {
            url = url.Trim();
            return new Uri(url.Contains("://") ? url : "http://" + url);
        }
    }
}

namespace Finkit.ManicTime.Shared.Plugins
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
    }

    public interface IServiceRegistry
    {
        void RegisterInstance<T>(T instance);
    }

    public class ServiceRegistry : IServiceRegistry
    {
        readonly List<object> _instances = new List<object>();

        public void RegisterInstance<T>(T instance)
        {
            _instances.Add(instance);
        }

        public IEnumerable<T> GetAll<T>()
        {
            foreach (var instance in _instances)
                if (instance is T service)
                    yield return service;
        }
    }
}
