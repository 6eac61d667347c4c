/*
 * The favourites and recents jobs through src/Model/Db.cs, run as the program runs it: the store
 * lives in a DB folder beside the program, and these tests start from another working directory.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Xunit;
using ZALNEVEL.Model;

namespace ZALNEVEL.Tests
{
    /// <summary>
    /// The constructor empties recents and favourites before every test, so the tests pass in any
    /// order.
    /// </summary>
    public class DbTests
    {
        /// <summary>
        /// A unique temp folder is used as the working directory, so a path resolved against it
        /// would show up as a missing table.
        /// </summary>
        private static readonly string WorkDir = Path.Combine(Path.GetTempPath(), "zalnevel-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Only the last test opens this file directly, to rewrite its recents table.
        /// </summary>
        private static readonly string DbFile = Path.Combine(AppContext.BaseDirectory, "DB") + @"\VpnLocalDb.sqlite";

        public DbTests()
        {
            // Db fixes its path when it is first used; the working directory must not move it.
            Directory.CreateDirectory(WorkDir);
            Environment.CurrentDirectory = WorkDir;
            Db.DeleteRecentList();
            foreach (var favorite in Db.GetFavoriteList())
                Db.DeleteFavorite(favorite.Id);
        }

        private static RecentItems Recent(string id, long time) => new RecentItems { Id = id, Name = "City " + id, ConnectedTime = time };

        [Fact]
        public void Favourites_are_saved_once_by_id_listed_and_deleted()
        {
            // Saving id 4 a second time does not replace the first row: its name stays "New York",
            // as asserted below.
            Db.SaveFavoriteList(new FavoriteCityList { Id = "4", Name = "New York", Code = "4", CountryCode = "US" });
            Db.SaveFavoriteList(new FavoriteCityList { Id = "4", Name = "Renamed" });
            // No CountryCode is given here, and it reads back as an empty string.
            Db.SaveFavoriteList(new FavoriteCityList { Id = "3", Name = "Tokyo" });

            var favorite = Assert.Single(Db.GetFavoriteList(), x => x.Id == "4");
            Assert.Equal(("New York", "4", "US"), (favorite.Name, favorite.Code, favorite.CountryCode));
            Assert.Equal("", Db.GetFavoriteList().Single(x => x.Id == "3").CountryCode);
            Assert.True(Db.isFav("4"));

            Db.DeleteFavorite("4");

            Assert.False(Db.isFav("4"));
            Assert.Equal(new[] { "3" }, Db.GetFavoriteList().Select(x => x.Id));
        }

        [Fact]
        public void Favourite_without_id_is_ignored()
        {
            Db.SaveFavoriteList(null);
            // Both a null item and a whitespace id are skipped, leaving the list empty.
            Db.SaveFavoriteList(new FavoriteCityList { Id = " ", Name = "Nowhere" });

            Assert.Empty(Db.GetFavoriteList());
        }

        [Fact]
        public void Touching_a_recent_moves_it_to_the_top_and_keeps_the_newest_five()
        {
            // Six recents at times 10 to 60 with a limit of five drop the oldest, id 1.
            for (var i = 1; i <= 6; i++)
                Db.TouchRecent(Recent(i.ToString(), i * 10), 5);
            // Touching id 3 again with no time still puts it first and renames it, so the top
            // three read 3, 6, 5.
            Db.TouchRecent(new RecentItems { Id = "3", Name = "Again" }, 5);

            var top = Db.GetRecentTop(3);

            Assert.Equal(new[] { "3", "6", "5" }, top.Select(x => x.Id));
            Assert.Equal("Again", top[0].Name);
            Assert.Equal(new[] { "2", "3", "4", "5", "6" }, Db.GetRecentList().Select(x => x.Id).OrderBy(x => x));
        }

        [Fact]
        public void Recent_without_id_is_ignored()
        {
            Db.TouchRecent(Recent("1", 10), 5);
            Db.TouchRecent(null, 5);
            // A null item and an empty id are both skipped; only id 1 remains.
            Db.TouchRecent(new RecentItems { Id = "" }, 5);

            Assert.Equal(new[] { "1" }, Db.GetRecentTop(5).Select(x => x.Id));
        }

        [Fact]
        public void An_older_recent_table_gains_ConnectedTime_and_its_rows_sort_last()
        {
            // FailIfMissing requires that the file already exists; the constructor's Db calls
            // create it.
            using (var conn = new SQLiteConnection("Data Source=" + DbFile + ";Version=3;FailIfMissing=True;"))
            {
                conn.Open();
                using var cmd = conn.CreateCommand();
                // Rebuilds RecentItems without a ConnectedTime column and adds one row, like a
                // store from before that column.
                cmd.CommandText = "DROP TABLE RecentItems; CREATE TABLE RecentItems (Id TEXT, Name TEXT, Code TEXT, CountryCode TEXT);" +
                                  "INSERT INTO RecentItems (Id, Name) VALUES ('old', 'Old City');";
                cmd.ExecuteNonQuery();
            }

            // This call works on the old table; the old row then reads back with ConnectedTime 0
            // and sorts after "new" at 50.
            Db.TouchRecent(Recent("new", 50), 5);

            var recents = Db.GetRecentTop(5);
            Assert.Equal(new[] { "new", "old" }, recents.Select(x => x.Id));
            Assert.Equal(0, recents[1].ConnectedTime);
        }
    }
}
