using Shared.Sp;

namespace Shared.Storage.SQLite.Sequences
{
	/// <summary>
	/// Holds the schema scripts for the sequence table, loaded once when the class is first used.
	/// </summary>
	public static class SequenceScripts
	{
		public static readonly string V1_0_0_0 = ResourceHelper.GetStringResource("Sequences.Scripts.V1_0_0_0.sql");
	}
}
