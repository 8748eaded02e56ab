/*
 * Read access to database settings and the data directory, as the settings snapshot implements it.
 */
namespace Oblatix.ManicTime.Shared
{
    public interface IGlobalAppSettingsSnapshot
    {
        string GetConnectionString(string databaseName, string databaseType);
        string GetDatabaseSetting(string databaseName, string databaseType, string key);
        string DataDir();
    }
}
