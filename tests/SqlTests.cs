using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using SyveRix.DataLayer.Stubs;
using Xunit;

namespace SyveRix.DataLayer.Tests
{
    // Starts the SQL Server stand-in on the port of the CONNECTION setting, on a new database file.
    public class StandIn : IDisposable
    {
        /// <summary>
        /// GetTempFileName creates an empty file, which SQLite opens as a new empty database;
        /// Dispose deletes it after the server stops.
        /// </summary>
        private string file = Path.GetTempFileName();
        private SqlServerStandIn server;

        public StandIn()
        {
            string source = new SqlConnectionStringBuilder(Settings.GetConnectionString()).DataSource;
            server = new SqlServerStandIn(int.Parse(source.Split(',')[1]), file);
        }
        public void Dispose()
        {
            server.Dispose();
            File.Delete(file);
        }
    }

    public class SqlTests : IClassFixture<StandIn>
    {
        private string cons = Settings.GetConnectionString();

        [Fact]
        public void GeneralSQLDARunsStatementsAndReadsBack()
        {
            using (GeneralSQLDA da = new GeneralSQLDA(cons))
            {
                da.ExecuteNonQuery("create table item (id integer primary key, name nvarchar(20), price real)");
                Assert.Equal(1, da.ExecuteNonQuery("insert into item (name, price) values ('nut', 0.5)"));
                da.ExecuteNonQuery("insert into item (name, price) values ('bolt', 1.25)");
                Assert.Equal(2, da.ExecuteScalar("select count(*) from item"));
                using (SqlDataReader r = da.ExecuteReader("select name, price from item order by id", CommandBehavior.Default))
                {
                    Assert.True(r.Read());
                    Assert.Equal("nut", r.GetString(0));
                    Assert.Equal(0.5, r.GetDouble(1));
                }
                DataTable all = new DataTable();
                da.FillDataTable("select * from item", ref all);
                Assert.Equal(2, all.Rows.Count);
                // Rows are expected in the Added state, not the Unchanged state that a default
                // DataAdapter.Fill leaves them in.
                Assert.Equal(DataRowState.Added, all.Rows[0].RowState);
                SqlCommand cmd = new SqlCommand("select name from item where price > @min");
                cmd.Parameters.AddWithValue("@min", 1);
                DataTable dear = new DataTable();
                // The @min parameter makes SqlClient send the statement through sp_executesql.
                // Only bolt, at 1.25, is above 1; nut, at 0.5, is left out.
                da.FillDataTable(ref cmd, ref dear);
                Assert.Equal("bolt", ((DataRow)Assert.Single(dear.Rows))[0]);
            }
        }

        [Fact]
        public void InsertGetScopeIdentityGivesTheNewId()
        {
            using (GeneralSQLDA da = new GeneralSQLDA(cons))
            {
                da.ExecuteNonQuery("create table person (id integer primary key, name nvarchar(20))");
                Assert.Equal(1, da.InsertGetScopeIdentity("insert into person (name) values ('Ann')"));
                SqlCommand cmd = new SqlCommand("insert into person (name) values (@name)");
                cmd.Parameters.AddWithValue("@name", "Bob");
                Assert.Equal(2, da.InsertGetScopeIdentity(ref cmd, true));
            }
        }

        [Fact]
        public void GeneralSQLDATRANSCommitsAndRollsBack()
        {
            using (GeneralSQLDA da = new GeneralSQLDA(cons))
            using (GeneralSQLDATRANS tr = new GeneralSQLDATRANS(cons))
            {
                // da and tr are separate connections to one database file, so tr's commit must
                // become visible through da.
                da.ExecuteNonQuery("create table ledger (amount int)");
                tr.BeginTransaction();
                tr.ExecuteNonQuery("insert into ledger values (10)");
                tr.CommitTransaction();
                Assert.Equal(10, da.ExecuteScalar("select sum(amount) from ledger"));
                tr.BeginTransaction();
                SqlCommand cmd = new SqlCommand("insert into ledger values (5)");
                tr.ExecuteNonQuery(ref cmd);
                // Inside its open transaction, tr sees its own insert: 10 + 5 = 15.
                Assert.Equal(15, tr.ExecuteScalar("select sum(amount) from ledger"));
                tr.RollbackTransaction();
                // After the rollback, da sees only the committed 10.
                Assert.Equal(10, da.ExecuteScalar("select sum(amount) from ledger"));
            }
        }

        [Fact]
        public void BoundCommandKeepsItsConnectionOnlyInGeneralSQLDA()
        {
            using (GeneralSQLDA da = new GeneralSQLDA(cons))
            using (GeneralSQLDATRANS tr = new GeneralSQLDATRANS(cons))
            using (SqlConnection copy = da.CopyConnection())
            {
                // The copy is not opened, so a command bound to it fails where it keeps it.
                SqlCommand cmd = new SqlCommand("select 1", copy);
                // SqlClient throws InvalidOperationException when a command's connection is not
                // open.
                Assert.Throws<InvalidOperationException>(() => da.ExecuteScalar(ref cmd, false));
                // The same command succeeds through GeneralSQLDATRANS, which runs it on its own
                // connection instead of the unopened copy.
                Assert.Equal(1, tr.ExecuteScalar(ref cmd));
            }
        }

        [Fact]
        public void CloseThenOpenReopens()
        {
            using (GeneralSQLDA da = new GeneralSQLDA(cons))
            {
                // After CloseConnection, OpenConnection must make the same object usable again for
                // the next call.
                da.CloseConnection();
                da.OpenConnection();
                Assert.Equal(1, da.ExecuteScalar("select 1"));
            }
        }

        [Fact]
        public void SqlErrorReachesTheCallerAndTheConnectionStaysUsable()
        {
            using (GeneralSQLDA da = new GeneralSQLDA(cons))
            {
                Assert.Throws<SqlException>(() => da.ExecuteNonQuery("insert into missing values (1)"));
                Assert.Equal(1, da.ExecuteScalar("select 1"));
            }
        }
    }
}
