/*
 * Keeps the favourite and recent location lists in a SQLite file in a DB folder beside the
 * program. Every public method first calls CreateDbFile, which creates the
 * folder, the file and the tables when they are missing. It also adds the ConnectedTime column to
 * an older RecentItems table. Each method then opens a fresh connection for its own statements and
 * closes it on return, so no connection or transaction is shared between calls. Favourites stay
 * unique by Id through an existence check before insert. Recents are upserted by Id and then
 * pruned to the newest few by ConnectedTime.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;

namespace ZALNEVEL.Model
{
    public class Db
    {
        #region Properties
        /// <summary>
        /// Computed once, when the type is first used, from the program's folder rather than the
        /// working directory, so starting the process from another directory keeps the same
        /// database.
        /// </summary>
        static string dbPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DB");
        /// <summary>
        /// Stays empty until CreateDbFile runs. EnsureTablesAndSchema and GetConnString both read
        /// it, so both depend on CreateDbFile having been called first.
        /// </summary>
        static string dbFilePath = "";
        #endregion

        #region Main Methods

        /// <summary>
        /// All state and members are static, so an instance carries nothing and callers use the
        /// static methods directly.
        /// </summary>
        public Db() { }

        /// <summary>
        /// Idempotent setup that runs before every database access. Each step checks what already
        /// exists and creates only what is missing, so repeated calls leave an existing file and
        /// its rows untouched.
        /// </summary>
        private static void CreateDbFile()
        {
            // The folder is created before the file because creating a file inside a missing
            // folder fails.
            if (!String.IsNullOrEmpty(dbPath) &&
                !System.IO.Directory.Exists(dbPath))
                System.IO.Directory.CreateDirectory(dbPath);

            dbFilePath = dbPath + @"\VpnLocalDb.sqlite";
            // Only an absent file is created, because CreateFile on an existing path would replace
            // it with an empty database and lose both lists.
            if (!System.IO.File.Exists(dbFilePath))
                SQLiteConnection.CreateFile(dbFilePath);

            // Runs after the file exists so that the schema check opens a real database. It runs
            // on every call, which upgrades an old file the first time any method touches it.
            EnsureTablesAndSchema();
        }

        /// <summary>
        /// Builds the connection string for the database file. It calls CreateDbFile itself, so
        /// callers that have already called CreateDbFile run the file and schema checks a second
        /// time.
        /// </summary>
        private static string GetConnString()
        {
            CreateDbFile();
            return "Data Source=" + dbFilePath + ";Version=3;";
        }

        /// <summary>
        /// Brings the file to the current schema on one connection. Missing tables are created with
        /// all their columns. A RecentItems table that lacks ConnectedTime is altered in place, so
        /// its existing rows survive.
        /// </summary>
        private static void EnsureTablesAndSchema()
        {
            // Builds the connection string directly instead of through GetConnString.
            // GetConnString calls CreateDbFile, which calls this method again, so the calls would
            // recurse without end.
            using (var conn = new SQLiteConnection("Data Source=" + dbFilePath + ";Version=3;"))
            {
                conn.Open();

                // FavoriteCityList has no key or unique constraint, so uniqueness of Id depends on
                // SaveFavoriteList checking ExistsById before it inserts.
                if (!TableExists(conn, "FavoriteCityList"))
                {
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText =
                            "CREATE TABLE FavoriteCityList (" +
                            "Id TEXT, Name TEXT, Code TEXT, CountryCode TEXT)";
                        cmd.ExecuteNonQuery();
                    }
                }

                if (!TableExists(conn, "RecentItems"))
                {
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText =
                            "CREATE TABLE RecentItems (" +
                            "Id TEXT, Name TEXT, Code TEXT, CountryCode TEXT, " +
                            "ConnectedTime INTEGER)";
                        cmd.ExecuteNonQuery();
                    }
                }
                else if (!ColumnExists(conn, "RecentItems", "ConnectedTime"))
                {
                    // Reached only when RecentItems exists without ConnectedTime. The column is
                    // added as INTEGER so that TouchRecent and GetRecentTop can order rows by it.
                    using (var alter = conn.CreateCommand())
                    {
                        alter.CommandText = "ALTER TABLE RecentItems ADD COLUMN ConnectedTime INTEGER";
                        alter.ExecuteNonQuery();
                    }

                    // Backfill nulls safely.
                    using (var fill = conn.CreateCommand())
                    {
                        // Existing rows get 0 rather than NULL. They therefore read back as 0,
                        // sort as the oldest entries and are the first rows removed by the next
                        // prune.
                        fill.CommandText =
                            "UPDATE RecentItems SET ConnectedTime = 0 WHERE ConnectedTime IS NULL";
                        fill.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// Public check that opens its own connection. Code that already holds an open connection
        /// uses the private overload instead.
        /// </summary>
        public static bool TableExists(string tableName)
        {
            CreateDbFile();
            using (var conn = new SQLiteConnection(GetConnString()))
            {
                conn.Open();
                return TableExists(conn, tableName);
            }
        }

        /// <summary>
        /// Looks the name up in sqlite_master, which lists tables, indexes, views and triggers.
        /// Filtering on type='table' keeps an index or view with the same name from counting. The
        /// result is true as soon as one row can be read.
        /// </summary>
        private static bool TableExists(SQLiteConnection conn, string tableName)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText =
                    "SELECT name FROM sqlite_master " +
                    "WHERE type='table' AND name=@name;";
                cmd.Parameters.AddWithValue("@name", tableName);

                using (var dr = cmd.ExecuteReader())
                    return dr.Read();
            }
        }

        private static bool ColumnExists(SQLiteConnection conn, string tableName, string columnName)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = $"PRAGMA table_info({tableName});";
                using (var dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        var name = dr["name"]?.ToString();
                        if (string.Equals(name, columnName, StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Counts the rows with the given Id, and any count above zero gives true, including
        /// duplicates. Only the Id is bound as a parameter; the table name is part of the SQL text.
        /// </summary>
        private static bool ExistsById(SQLiteConnection conn, string tableName, string id)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = $"SELECT count(*) FROM {tableName} WHERE Id=@id";
                cmd.Parameters.AddWithValue("@id", id);
                return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
            }
        }

        #endregion

        #region Favourite Items

        /// <summary>
        /// Returns every favourite in the order SQLite hands back the rows, with no sorting. An
        /// empty table gives an empty list, never null.
        /// </summary>
        public static List<FavoriteCityList> GetFavoriteList()
        {
            var list = new List<FavoriteCityList>();
            CreateDbFile();

            using (var conn = new SQLiteConnection(GetConnString()))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "select Id, Name, Code, CountryCode from FavoriteCityList";
                    using (var dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            // ToString turns a NULL column (DBNull) into an empty string, so the
                            // properties read from a row are never null.
                            list.Add(new FavoriteCityList
                            {
                                Id = dr["Id"]?.ToString(),
                                Name = dr["Name"]?.ToString(),
                                Code = dr["Code"]?.ToString(),
                                CountryCode = dr["CountryCode"]?.ToString()
                            });
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Removes every favourite row with this Id. An unknown Id changes nothing and raises no
        /// error.
        /// </summary>
        public static void DeleteFavorite(string id)
        {
            CreateDbFile();
            using (var conn = new SQLiteConnection(GetConnString()))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "Delete FROM FavoriteCityList WHERE Id=@id";
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// True when at least one favourite row has this Id.
        /// </summary>
        public static bool isFav(string id)
        {
            CreateDbFile();
            using (var conn = new SQLiteConnection(GetConnString()))
            {
                conn.Open();
                return ExistsById(conn, "FavoriteCityList", id);
            }
        }

        /// <summary>
        /// Works on a command that the caller owns and that must already be tied to an open
        /// connection. It overwrites the command's text and clears its parameters, so any earlier
        /// settings on that command are lost.
        /// </summary>
        public static bool checkIfExist(string id, SQLiteCommand command)
        {
            command.CommandText = "SELECT count(*) FROM FavoriteCityList WHERE Id=@id";
            command.Parameters.Clear();
            command.Parameters.AddWithValue("@id", id);
            return Convert.ToInt32(command.ExecuteScalar()) > 0;
        }

        /// <summary>
        /// Inserts only new favourites. A null item or a blank Id is ignored. An Id that is already
        /// stored is left as it is, without updating its name or codes, unlike TouchRecent. Null
        /// text fields are stored as empty strings.
        /// </summary>
        public static void SaveFavoriteList(FavoriteCityList favoriteCityList)
        {
            if (favoriteCityList == null || string.IsNullOrWhiteSpace(favoriteCityList.Id)) return;
            CreateDbFile();

            using (var conn = new SQLiteConnection(GetConnString()))
            {
                conn.Open();
                if (!ExistsById(conn, "FavoriteCityList", favoriteCityList.Id))
                {
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText =
                            "insert into FavoriteCityList (Id, Name, Code, CountryCode) " +
                            "values (@id, @name, @code, @cc)";
                        cmd.Parameters.AddWithValue("@id", favoriteCityList.Id);
                        cmd.Parameters.AddWithValue("@name", favoriteCityList.Name ?? "");
                        cmd.Parameters.AddWithValue("@code", favoriteCityList.Code ?? "");
                        cmd.Parameters.AddWithValue("@cc", favoriteCityList.CountryCode ?? "");
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }

        #endregion

        #region Recent Items

        /// <summary>
        /// Returns all recent rows unsorted, in SQLite's row order; GetRecentTop gives them newest
        /// first. A NULL ConnectedTime reads as 0.
        /// </summary>
        public static List<RecentItems> GetRecentList()
        {
            var list = new List<RecentItems>();
            CreateDbFile();

            using (var conn = new SQLiteConnection(GetConnString()))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "select Id, Name, Code, CountryCode, ConnectedTime from RecentItems";
                    using (var dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            long t = 0;
                            // DBNull is checked before conversion because Convert.ToInt64 throws
                            // on DBNull.
                            if (dr["ConnectedTime"] != DBNull.Value)
                                t = Convert.ToInt64(dr["ConnectedTime"]);

                            list.Add(new RecentItems
                            {
                                Id = dr["Id"]?.ToString(),
                                Name = dr["Name"]?.ToString(),
                                Code = dr["Code"]?.ToString(),
                                CountryCode = dr["CountryCode"]?.ToString(),
                                ConnectedTime = t
                            });
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Removes every recent row with this Id. An unknown Id changes nothing.
        /// </summary>
        public static void DeleteRecent(string id)
        {
            CreateDbFile();
            using (var conn = new SQLiteConnection(GetConnString()))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "Delete FROM RecentItems WHERE Id=@id";
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Clears the recent list but keeps the RecentItems table and its columns.
        /// </summary>
        public static void DeleteRecentList()
        {
            CreateDbFile();
            using (var conn = new SQLiteConnection(GetConnString()))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "DELETE FROM RecentItems";
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// True when at least one recent row has this Id, whatever its time stamp.
        /// </summary>
        public static bool isRecent(string id)
        {
            CreateDbFile();
            using (var conn = new SQLiteConnection(GetConnString()))
            {
                conn.Open();
                return ExistsById(conn, "RecentItems", id);
            }
        }

        /// <summary>
        /// Ensure RecentItems table exists.
        /// </summary>
        public static void createRecent()
        {
            // CreateDbFile has already created RecentItems with the same columns, so the check
            // below normally finds the table present and does nothing.
            CreateDbFile();
            using (var conn = new SQLiteConnection(GetConnString()))
            {
                conn.Open();

                if (!TableExists(conn, "RecentItems"))
                {
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText =
                            "create table RecentItems (" +
                            "Id TEXT, Name TEXT, Code TEXT, CountryCode TEXT, " +
                            "ConnectedTime INTEGER)";
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }

        public static void SaveRecentItems(RecentItems recentItems)
        {
            // Fixes the size of the recent list at 5. Every save upserts the item and then deletes
            // all rows except the five newest.
            TouchRecent(recentItems, 5);
        }

        /// <summary>
        /// Upsert recent location:
        /// - If Id exists: update ConnectedTime (+meta).
        /// - If not: insert.
        /// - Then prune table to newest maxItems.
        /// </summary>
        public static void TouchRecent(RecentItems item, int maxItems)
        {
            // A null item or a blank Id returns before any database work, so neither the file nor
            // the table is touched.
            if (item == null || string.IsNullOrWhiteSpace(item.Id)) return;
            CreateDbFile();

            // If caller forgot time, set now.
            if (item.ConnectedTime <= 0)
                item.ConnectedTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            // The stamp is in Unix milliseconds, UTC, and is written back onto the caller's
            // object, so the caller sees the time that was stored.
            using (var conn = new SQLiteConnection(GetConnString()))
            {
                conn.Open();

                // An existing Id is updated in place, refreshing its time and all display fields.
                // Reconnecting to a location therefore moves it to the top instead of adding a
                // second row.
                if (ExistsById(conn, "RecentItems", item.Id))
                {
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText =
                            "UPDATE RecentItems " +
                            "SET Name=@name, Code=@code, CountryCode=@cc, ConnectedTime=@t " +
                            "WHERE Id=@id";
                        cmd.Parameters.AddWithValue("@name", item.Name ?? "");
                        cmd.Parameters.AddWithValue("@code", item.Code ?? "");
                        cmd.Parameters.AddWithValue("@cc", item.CountryCode ?? "");
                        cmd.Parameters.AddWithValue("@t", item.ConnectedTime);
                        cmd.Parameters.AddWithValue("@id", item.Id);
                        cmd.ExecuteNonQuery();
                    }
                }
                else
                {
                    // A new Id is inserted first and pruned afterwards, so between the two
                    // statements the table can hold maxItems + 1 rows.
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText =
                            "INSERT INTO RecentItems (Id, Name, Code, CountryCode, ConnectedTime) " +
                            "VALUES (@id,@name,@code,@cc,@t)";
                        cmd.Parameters.AddWithValue("@id", item.Id);
                        cmd.Parameters.AddWithValue("@name", item.Name ?? "");
                        cmd.Parameters.AddWithValue("@code", item.Code ?? "");
                        cmd.Parameters.AddWithValue("@cc", item.CountryCode ?? "");
                        cmd.Parameters.AddWithValue("@t", item.ConnectedTime);
                        cmd.ExecuteNonQuery();
                    }
                }

                // Prune to newest maxItems (delete all older beyond top N)
                using (var cmd = conn.CreateCommand())
                {
                    // Example with maxItems 5 and six rows stamped 10, 20, 30, 40, 50 and 60: the
                    // subquery keeps the Ids stamped 60 down to 20, and the row stamped 10 is
                    // deleted. Rows sharing a kept Id all survive. With maxItems 0 every row is
                    // deleted, and a negative limit means no limit in SQLite, so nothing is
                    // removed.
                    cmd.CommandText =
                        "DELETE FROM RecentItems " +
                        "WHERE Id NOT IN (SELECT Id FROM RecentItems ORDER BY ConnectedTime DESC LIMIT @limit)";
                    cmd.Parameters.AddWithValue("@limit", maxItems);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Get up to N newest recent items.
        /// </summary>
        public static List<RecentItems> GetRecentTop(int limit)
        {
            // Orders rows newest first by ConnectedTime. With limit 3 and stamps 10, 50, 30 and 90
            // it returns the rows at 90, 50 and 30. Backfilled rows stamped 0 come last. Fewer
            // rows than the limit returns them all, and a negative limit returns every row.
            var list = new List<RecentItems>();
            CreateDbFile();

            using (var conn = new SQLiteConnection(GetConnString()))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText =
                        "SELECT Id, Name, Code, CountryCode, ConnectedTime " +
                        "FROM RecentItems ORDER BY ConnectedTime DESC LIMIT @limit";
                    cmd.Parameters.AddWithValue("@limit", limit);

                    using (var dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            long t = 0;
                            if (dr["ConnectedTime"] != DBNull.Value)
                                t = Convert.ToInt64(dr["ConnectedTime"]);

                            list.Add(new RecentItems
                            {
                                Id = dr["Id"]?.ToString(),
                                Name = dr["Name"]?.ToString(),
                                Code = dr["Code"]?.ToString(),
                                CountryCode = dr["CountryCode"]?.ToString(),
                                ConnectedTime = t
                            });
                        }
                    }
                }
            }
            return list;
        }

        #endregion
    }
}
