/*
 * Runs the data layer against the server named by the configured connection string. It creates a
 * customer table, inserts two rows through GeneralSQLDA and a third inside a GeneralSQLDATRANS
 * transaction, then reads every row back into a DataTable. Last, it prints the procedure names
 * that FunctionCode and FunctionCodeM2N give for "Orders" and one Dictionary substitution.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace SyveRix.DataLayer.Example
{
    public class Program
    {
        public static void Main()
        {
            string cons = Settings.GetConnectionString();
            using (GeneralSQLDA da = new GeneralSQLDA(cons))
            {
                // create table throws SqlException if customer already exists, so this runs only
                // once against a fresh database.
                da.ExecuteNonQuery("create table customer (id integer primary key, name nvarchar(50))");
                foreach (string name in new[] { "Ann", "Bob" })
                {
                    SqlCommand cmd = new SqlCommand("insert into customer (name) values (@name)");
                    cmd.Parameters.AddWithValue("@name", name);
                    Console.WriteLine(name + " has id " + da.InsertGetScopeIdentity(ref cmd, true));
                }
                using (GeneralSQLDATRANS tr = new GeneralSQLDATRANS(cons))
                {
                    tr.BeginTransaction();
                    SqlCommand cmd = new SqlCommand("insert into customer (name) values (@name)");
                    cmd.Parameters.AddWithValue("@name", "Cid");
                    tr.ExecuteNonQuery(ref cmd);
                    tr.CommitTransaction();
                }
                DataTable dt = new DataTable();
                da.FillDataTable("select id, name from customer", ref dt);
                foreach (DataRow r in dt.Rows)
                    Console.WriteLine(r["id"] + " " + r["name"]);
            }
            FunctionCode n2m = new FunctionCode("Orders");
            // FunctionCode leaves AfterAction null for a name it does not know, so AfterAction[0]
            // works only for a name that has after actions, such as Orders.
            Console.WriteLine("N2M " + n2m.functioncode + ": " + n2m.insertprocedure + ", " + n2m.processprocedure + ", "
                + n2m.deleteprocedure + "; after: " + n2m.AfterAction[0]["procedure"]);
            FunctionCodeM2N m2n = new FunctionCodeM2N("Orders");
            Console.WriteLine("M2N " + m2n.functioncode + ": " + m2n.processprocedure + ", " + m2n.processprocedure1 + ", "
                + m2n.processprocedure2);
            Console.WriteLine(new Dictionary("N2M").DODICTO("select * from @@Table"));
        }
    }
}
