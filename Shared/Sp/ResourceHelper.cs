using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Shared.Sp
{
    public static class ResourceHelper
    {
        /// <summary>
        /// Reads a text resource of the calling assembly by its name relative to the project, e.g. "Scripts.V1.sql".
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetStringResource(string name)
        {
            var assembly = Assembly.GetCallingAssembly();
            var resourceName = assembly.GetManifestResourceNames().Single(n => n == name || n.EndsWith("." + name, StringComparison.Ordinal));
            using (var reader = new StreamReader(assembly.GetManifestResourceStream(resourceName)))
                return reader.ReadToEnd();
        }
    }
}
