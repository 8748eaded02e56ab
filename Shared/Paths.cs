/*
 * Gives the application's base directory as the runtime reports it through AppContext.
 */
using System;

namespace Oblatix.ManicTime.Shared
{
    public static class Paths
    {
        public static string ApplicationDir
        {
            get { return AppContext.BaseDirectory; }
        }
    }
}
