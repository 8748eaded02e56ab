/*
 * Matches documents by one property of the JSON in the Content column, using json_extract with a
 * path such as "$.name". The second class is the same query under another name.
 */
using System.Collections.Generic;
using Shared.Storage.Databases;
using Shared.Storage.DocumentDb;

namespace Oblatix.ManicTime.Shared.Storage.Documents
{
    /// <summary>
    /// Documents whose JSON property (by its stored, camel-cased name) has the value.
    /// </summary>
    public class DocQueryMatchProperty : DocumentQuery
    {
        readonly string _propertyName;
        readonly string _value;

        public DocQueryMatchProperty(string propertyName, string value) : base(new string[0], null)
        {
            _propertyName = propertyName;
            _value = value;
        }

        internal override void AddConditions(List<string> conditions, List<DbQueryParameter> parameters, bool ignoreCase)
        {
            // With ignoreCase both sides are lower-cased, so a stored "Work" matches "work". The
            // value goes in as a parameter, not as SQL text.
            conditions.Add(ignoreCase
                ? "lower(json_extract(Content, @PropertyPath)) = lower(@PropertyValue)"
                : "json_extract(Content, @PropertyPath) = @PropertyValue");
            // A property name of "name" gives the path "$.name".
            parameters.Add(DbQueryParameter.Create("PropertyPath", "$." + _propertyName));
            parameters.Add(DbQueryParameter.Create("PropertyValue", _value));
        }
    }

    /// <summary>
    /// The same query as DocQueryMatchProperty, under its second name.
    /// </summary>
    public class DocQueryMatchAll : DocQueryMatchProperty
    {
        public DocQueryMatchAll(string propertyName, string value) : base(propertyName, value)
        {
        }
    }
}
