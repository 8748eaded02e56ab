namespace ManicTime.Client.ServerCommunication.V3.Resources
{
    /// <summary>
    /// Body for creating a timeline; a null key or name lets the server choose one.
    /// </summary>
    public class V3TimelinePostRequestResource
    {
        public V3TimelinePostRequestResource(string timelineKey, string name, V3TimelineSchemaResource schema, bool isReadOnly, V3TimelinePropertyResource[] properties)
        {
            TimelineKey = timelineKey;
            Name = name;
            Schema = schema;
            IsReadOnly = isReadOnly;
            Properties = properties;
        }

        public string TimelineKey { get; }
        public string Name { get; }
        public V3TimelineSchemaResource Schema { get; }
        public bool IsReadOnly { get; }
        public V3TimelinePropertyResource[] Properties { get; }
    }
}
