/*
 * Opens the app's SQLite database file in the documents folder, either sync or async, for shared
 * code through the dependency service. Each call opens a new connection.
 */
using SQLite;
using System.IO;
using BelteLix.Droid;
using Xamarin.Forms;

[assembly: Dependency(typeof(SQLiteDb))]

namespace BelteLix.Droid
{
    public class SQLiteDb : ISQLiteDb
    {
        public SQLiteConnection GetConnection()
        {
            var path = Path.Combine(System.Environment.GetFolderPath(
                System.Environment.SpecialFolder.MyDocuments), "MySQLite.db3");

            // True stores DateTime values as ticks; both methods pass it so they read the same
            // format.
            return new SQLiteConnection(path, true);
        }

        public SQLiteAsyncConnection GetAsyncConnection()
        {
            var path = Path.Combine(System.Environment.GetFolderPath(
                System.Environment.SpecialFolder.MyDocuments), "MySQLite.db3");

            return new SQLiteAsyncConnection(path, true);
        }
    }
}
