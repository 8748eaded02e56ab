/*
 * Small helpers: one runs an action for each item in order, and one tests which interfaces a type
 * implements.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Oblatix.ManicTime.Shared.Helpers
{
    public static class EnumerableExtensions
    {
        public static void Each<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
                action(item);
        }

        public static bool ImplementsInterface<T>(this Type type)
        {
            // Only the exact interface type matches; e.g. ImplementsInterface<IEnumerable<int>> is
            // true for List<int>, while the open IEnumerable<> never matches.
            return type.GetInterfaces().Contains(typeof(T));
        }
    }
}
