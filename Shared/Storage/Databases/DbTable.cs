/*
 * Plain descriptions of a table by its name and typed columns, and of a row as a fixed list of
 * values read by position.
 */
using System;

namespace Shared.Storage.Databases
{
    public class DbTable
    {
        public DbTable(string name, params DbColumn[] columns)
        {
            Name = name;
            Columns = columns;
        }

        public string Name { get; }
        public DbColumn[] Columns { get; }
    }

    public class DbColumn
    {
        public DbColumn(string name, Type dotNetType)
        {
            Name = name;
            DotNetType = dotNetType;
        }

        public string Name { get; }
        public Type DotNetType { get; }

        public override string ToString()
        {
            return Name;
        }
    }

    public class DbRow
    {
        readonly object[] _values;

        public DbRow(params object[] values)
        {
            // The array is kept as it was passed in, so a caller's later changes to it show
            // through the row.
            _values = values;
        }

        public int Count
        {
            get { return _values.Length; }
        }

        public object this[int index]
        {
            // An index outside 0 to Count - 1 throws IndexOutOfRangeException.
            get { return _values[index]; }
        }
    }
}
