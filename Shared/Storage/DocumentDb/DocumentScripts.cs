using Shared.Sp;

namespace Shared.Storage.DocumentDb
{
    /// <summary>
    /// Holds the schema scripts for the document table, loaded once when the class is first used.
    /// </summary>
    public static class DocumentScripts
    {
        public static readonly string V1_0_0_0 = ResourceHelper.GetStringResource("DocumentDb.Scripts.V1_0_0_0.sql");
    }
}
