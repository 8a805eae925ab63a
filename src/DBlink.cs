using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Data;
using System.Threading;
using System.Windows.Forms;

namespace jieshou
{
    /// <summary>
    /// Static helpers over the Jet file xuening.mdb, which resolves against the current working
    /// directory. Each call opens its own connection and closes it before returning.
    /// </summary>
    class DBlink
    {
        public static bool kaiguan = true;
        public static bool kaiguan2 = true;
        public static DataTable Select(string sql)
        {
            return Select(sql, new OleDbParameter[0]);
        }
        public static DataTable Select(string sql, params OleDbParameter[] parameters)
        {
            OleDbConnection Conn;
            Conn = new OleDbConnection("Provider=Microsoft.Jet.OLEDB.4.0;Data Source=xuening.mdb;Persist Security Info=False");
            DataTable table = new DataTable();

            if (Conn.State == ConnectionState.Closed)
            {
                kaiguan = true;
                // Open is retried a tenth of a second apart while the file cannot be opened; after
                // five seconds its last error is thrown.
                int tries = 0;
                while (kaiguan)
                {
                    try
                    {

                        Conn.Open();
                        kaiguan = false;


                    }
                    catch (Exception)
                    {
                        if (++tries == 50)
                        {
                            throw;
                        }
                        Thread.Sleep(100);
                    }
                }
            }
            using (Conn)
            using (OleDbDataAdapter adapter = new OleDbDataAdapter(sql, Conn))
            {
                // Jet binds ? placeholders by position, so parameters must follow placeholder order;
                // their names are ignored.
                adapter.SelectCommand.Parameters.AddRange(parameters);
                adapter.Fill(table);
            }
            return table;
        }
        public static bool Execute(string sql)
        {
            return Execute(sql, new OleDbParameter[0]);
        }
        public static bool Execute(string sql, params OleDbParameter[] parameters)
        {
            OleDbConnection Conn;
            Conn = new OleDbConnection("Provider=Microsoft.Jet.OLEDB.4.0;Data Source=xuening.mdb;Persist Security Info=False");

            if (Conn.State == ConnectionState.Closed)
            {
                kaiguan2 = true;
                int tries = 0;
                while (kaiguan2)
                {
                    try
                    {

                        Conn.Open();
                        kaiguan2 = false;


                    }
                    catch (Exception)
                    {
                        if (++tries == 50)
                        {
                            throw;
                        }
                        Thread.Sleep(100);
                    }
                }
            }

            OleDbCommand com;
            com = new OleDbCommand(sql, Conn);
            using (Conn)
            using (com)
            {
                com.Parameters.AddRange(parameters);
                com.ExecuteNonQuery();
            }
            // Always true: a failed statement surfaces as an exception from ExecuteNonQuery.
            return true;
        }
    }
}
