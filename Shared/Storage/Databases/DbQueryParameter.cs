/*
 * A name and value pair for one SQL parameter; a null value is allowed and is sent as a database
 * null.
 */
namespace Shared.Storage.Databases
{
    public class DbQueryParameter
    {
        public DbQueryParameter(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public object Value { get; }

        public static DbQueryParameter Create(string name, object value)
        {
            return new DbQueryParameter(name, value);
        }
    }
}
