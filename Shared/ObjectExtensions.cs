using System;

namespace Oblatix.ManicTime.Shared
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// Null for no value or a database null, else the value as an int.
        /// </summary>
        public static int? AsNullableInt32(this object value)
        {
            return value == null || value is DBNull ? (int?)null : Convert.ToInt32(value);
        }
    }
}
