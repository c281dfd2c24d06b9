/*
 * Contract supplying a sqlite-net SQLiteConnection for database access.
 */
using SQLite;

namespace LorroLio.Services
{
    public interface ISQLite
    {
        SQLiteConnection GetConnection();
    }
}
