// Stand-in for Mono.Data.Sqlite.SQLiteConfig (Mono's SQLite provider): the threading mode that
// SqliteConnection.SetConfig selects.
namespace Mono.Data.Sqlite
{
    public enum SQLiteConfig
    {
        Serialized
    }
}
