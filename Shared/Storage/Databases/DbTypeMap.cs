/*
 * Chooses the ADO.NET DbType for a parameter's .NET type from a fixed table and falls back to
 * DbType.Object for any type not listed.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace Shared.Storage.Databases
{
    public static class DbTypeMap
    {
        static readonly Dictionary<Type, DbType> Map = new Dictionary<Type, DbType>
        {
            [typeof(string)] = DbType.String,
            [typeof(int)] = DbType.Int32,
            [typeof(long)] = DbType.Int64,
            [typeof(short)] = DbType.Int16,
            [typeof(byte)] = DbType.Byte,
            [typeof(bool)] = DbType.Boolean,
            [typeof(double)] = DbType.Double,
            [typeof(float)] = DbType.Single,
            [typeof(decimal)] = DbType.Decimal,
            [typeof(DateTime)] = DbType.DateTime,
            [typeof(DateTimeOffset)] = DbType.DateTimeOffset,
            [typeof(Guid)] = DbType.Guid,
            [typeof(byte[])] = DbType.Binary,
        };

        public static DbType GetDbType(Type type)
        {
            // Nullable wrappers are unwrapped first, so int? maps to Int32, just as int does.
            type = Nullable.GetUnderlyingType(type) ?? type;
            // Types absent from the table, such as char or any enum, give DbType.Object.
            return Map.TryGetValue(type, out var dbType) ? dbType : DbType.Object;
        }
    }
}
