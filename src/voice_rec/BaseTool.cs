/*
 * Wraps database access for the rest of the program and chooses at each call between OLE DB and
 * MySQL, depending on whether MastSqlConnect starts with "Provider=SQLOLEDB;". wf_sql_init reads
 * the log path into g_dosql from the current user's registry and opens the long-lived con or
 * con_mysql, and wf_sql_close closes whichever one that same test selects. The query and command
 * helpers open their own short-lived connection from the same string, so they do not rely on
 * wf_sql_init having opened anything. They catch their failures, append them to the text file at
 * g_dosql through wf_writelog, and hand the caller an empty or default result instead of an
 * exception.
 */
using System;

using System.Data;
using System.Data.OleDb;

using MySql.Data;
using MySql.Data.MySqlClient;
using System.IO;

using System.Windows.Forms;

using System.Security.Cryptography;

namespace voice_rec
{
    public class BaseTool
    {
        /// <summary>
        /// Every method checks whether this string starts with the OLE DB prefix, so any other
        /// value, including one with leading spaces, is treated as a MySQL connection string.
        /// </summary>
        public string MastSqlConnect = "Provider=SQLOLEDB;Data Source=127.0.0.1;User ID=sa;password=YOUR_PASSWORD;Initial Catalog=AOI";
        /// <summary>
        /// Only wf_sql_init creates these two fields: con on the OLE DB path and con_mysql on the
        /// MySQL path, while the other one stays null.
        /// </summary>
        public OleDbConnection con;
        public MySqlConnection con_mysql;

        /// <summary>
        /// Set by wf_sql_init; before that call wf_writelog has no path, and nothing is written
        /// because its exception is caught.
        /// </summary>
        public string g_dosql;


        /// <summary>
        /// Appends one line to g_dosql, prefixed with the current time, and discards every
        /// exception, such as a missing directory or a locked file, so logging never interrupts the
        /// caller.
        /// </summary>
        public void wf_writelog(string sqldo)
        {
            try
            {
                StreamWriter wl = File.AppendText(g_dosql);
                wl.WriteLine(DateTime.Now.ToString() + " " + sqldo);
                wl.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns 1 when the shared connection opened and -1 when opening threw; only the OLE DB
        /// branch writes that exception to the log.
        /// </summary>
        public int wf_sql_init()
        {
            Microsoft.Win32.RegistryKey local = Microsoft.Win32.Registry.CurrentUser;
            // The key is made on the first run; d:\dosql.txt is used when the registry value is absent.
            Microsoft.Win32.RegistryKey info = local.CreateSubKey("Software\\Microsoft\\bzq");
            g_dosql = info.GetValue("异常日志", "d:\\dosql.txt").ToString();
            info.Close();
            local.Close();

            if (File.Exists(g_dosql))
            {
                // A log larger than 100000 bytes is deleted outright at start-up, so it grows
                // across runs until it passes this limit and then starts again empty.
                if (new System.IO.FileInfo(g_dosql).Length > 100000)
                    File.Delete(g_dosql);
            }

            // IndexOf returning 0 means the string begins with the prefix; every method repeats
            // this test, so all of them pick the same provider.
            if (MastSqlConnect.IndexOf("Provider=SQLOLEDB;") == 0)
            {
                con = new OleDbConnection();
                con.ConnectionString = MastSqlConnect;
                try
                {
                    con.Open();
                    return 1;
                }
                catch (Exception e)
                {
                    wf_writelog(e.ToString());
                    return -1;
                }
            }
            else
            {
                con_mysql = new MySqlConnection(MastSqlConnect);
                try
                {
                    con_mysql.Open();
                    return 1;
                }
                catch (Exception)
                {
                    return -1;
                }
            }
        }

        /// <summary>
        /// Closes the connection that wf_sql_init created for the provider chosen by the same
        /// prefix test, so it relies on wf_sql_init having created that field.
        /// </summary>
        public void wf_sql_close()
        {
            if (MastSqlConnect.IndexOf("Provider=SQLOLEDB;") == 0)
                con.Close();
            else
                con_mysql.Close();
        }

        /// <summary>
        /// Runs a query and returns its rows as strings, reading the first colnum columns of each
        /// row, with exactly as many rows as were read; on failure it returns a 0 x 1 array, so
        /// GetLength(0) == 0 covers both an error and no rows.
        /// </summary>
        public string[,] wf_sqldo_fh(string sqldo, int colnum)
        {
            // Rows are staged in a 5000-row buffer that doubles whenever it is full.
            string[,] x = new string[5000, colnum];

            int i = 0;

            try
            {
                if (MastSqlConnect.IndexOf("Provider=SQLOLEDB;") == 0)
                {
                    using (OleDbConnection connection = new OleDbConnection(MastSqlConnect))
                    {
                        connection.Open();
                        OleDbCommand mySqlCommand = new OleDbCommand(sqldo, connection);
                        OleDbDataReader mySqlDataReader = mySqlCommand.ExecuteReader();

                        while (mySqlDataReader.Read())
                        {
                            // When the 5001st row arrives, i is 5000 and equals the length, so a
                            // 10000-row buffer is made and Array.Copy moves all 5000 x colnum
                            // cells; both arrays are row-major with the same column count, so the
                            // flat copy keeps each cell in its row.
                            if (i == x.GetLength(0)) { string[,] y = new string[i * 2, colnum]; Array.Copy(x, y, x.Length); x = y; }
                            for (int j = 0; j < colnum; j++)
                            {
                                // DBNull.ToString gives an empty string, so NULL columns come back
                                // as ""; a colnum larger than the reader's field count throws and
                                // lands in the catch.
                                x[i, j] = mySqlDataReader[j].ToString();
                            }
                            i++;
                        }
                        mySqlCommand.Dispose();
                        mySqlDataReader.Dispose();

                        // Trims the grown buffer to the exact row count; with no rows this is a 0
                        // x colnum array.
                        string[,] res = new string[i, colnum];

                        //拷贝x到res
                        for (int m = 0; m < i; m++)
                            for (int n = 0; n < colnum; n++)
                                res[m, n] = x[m, n];

                        connection.Close();

                        return res;
                    }
                }
                else
                {
                    using (MySqlConnection connection = new MySqlConnection(MastSqlConnect))
                    {
                        connection.Open();
                        MySqlCommand mySqlCommand = new MySqlCommand(sqldo, connection);
                        MySqlDataReader mySqlDataReader = mySqlCommand.ExecuteReader();

                        while (mySqlDataReader.Read())
                        {
                            // Same doubling as the OLE DB branch, applied to the MySQL reader.
                            if (i == x.GetLength(0)) { string[,] y = new string[i * 2, colnum]; Array.Copy(x, y, x.Length); x = y; }
                            for (int j = 0; j < colnum; j++)
                            {
                                x[i, j] = mySqlDataReader[j].ToString();
                            }
                            i++;
                        }
                        mySqlCommand.Dispose();
                        mySqlDataReader.Dispose();

                        string[,] res = new string[i, colnum];

                        //拷贝x到res
                        for (int m = 0; m < i; m++)
                            for (int n = 0; n < colnum; n++)
                                res[m, n] = x[m, n];

                        connection.Close();
                        return res;
                    }
                }
            }
            catch (Exception ex)
            {
                // The statement text is logged together with the exception, so the failed SQL can
                // be found in g_dosql.
                wf_writelog(DateTime.Now.ToString() + " 执行语句:" + sqldo + "\r\n错误:" + ex.ToString());

                return new string[0, 1];
            }
        }

        /// <summary>
        /// Returns the first column of the first row as a byte array; a query with no row throws
        /// when the column is read, and a non-binary column fails the cast, so both cases end in
        /// the catch.
        /// </summary>
        public byte[] wf_sqldo_fhbyte(string sqldo)
        {
            try
            {
                byte[] byData;

                if (MastSqlConnect.IndexOf("Provider=SQLOLEDB;") == 0)
                {
                    using (OleDbConnection connection = new OleDbConnection(MastSqlConnect))
                    {
                        connection.Open();

                        OleDbCommand mySqlCommand = new OleDbCommand(sqldo, connection);

                        OleDbDataReader mySqlDataReader = mySqlCommand.ExecuteReader();

                        mySqlDataReader.Read();

                        byData = (byte[])mySqlDataReader[0];

                        mySqlCommand.Dispose();
                        mySqlDataReader.Dispose();

                        connection.Close();
                    }
                }
                else
                {
                    using (MySqlConnection connection = new MySqlConnection(MastSqlConnect))
                    {
                        connection.Open();

                        MySqlCommand mySqlCommand = new MySqlCommand(sqldo, connection);

                        MySqlDataReader mySqlDataReader = mySqlCommand.ExecuteReader();

                        mySqlDataReader.Read();

                        byData = (byte[])mySqlDataReader[0];

                        mySqlCommand.Dispose();
                        mySqlDataReader.Dispose();
                    }
                }

                return byData;
            }
            catch (Exception ex)
            {
                wf_writelog(DateTime.Now.ToString() + " 执行语句:" + sqldo + "\r\n错误:" + ex.ToString());

                // A failed read yields a one-byte array holding 0 rather than null or an empty
                // array.
                return new byte[1];
            }
        }

        /// <summary>
        /// Runs a statement that returns no rows; errors are logged and never reported to the
        /// caller.
        /// </summary>
        public void wf_sqldo(string sqldo)
        {
            try
            {
                if (MastSqlConnect.IndexOf("Provider=SQLOLEDB;") == 0)
                {
                    using (OleDbConnection connection = new OleDbConnection(MastSqlConnect))
                    {
                        connection.Open();

                        OleDbCommand command = new OleDbCommand(sqldo, connection);
                        // CommandTimeout is in seconds, so a statement may run for up to 1000
                        // seconds before the provider stops it.
                        command.CommandTimeout = 1000;
                        command.ExecuteNonQuery();

                        command.Dispose();
                        connection.Close();
                    }
                }
                else
                {
                    using (MySqlConnection connection = new MySqlConnection(MastSqlConnect))
                    {
                        connection.Open();

                        MySqlCommand command = new MySqlCommand(sqldo, connection);
                        command.CommandTimeout = 1000;
                        command.ExecuteNonQuery();

                        command.Dispose();
                        connection.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                wf_writelog(DateTime.Now.ToString() + " 执行语句:" + sqldo + "\r\n错误:" + ex.ToString());
            }
        }

        /// <summary>
        /// Runs a statement whose values are parameters. para is an n x 2 array of name and value
        /// pairs, such as {"@port", "9001"}; OleDb binds by position, so there each name becomes ?.
        /// </summary>
        public void wf_sqldo_para(string sqldo, string[,] para)
        {
            try
            {
                if (MastSqlConnect.IndexOf("Provider=SQLOLEDB;") == 0)
                {
                    using (OleDbConnection connection = new OleDbConnection(MastSqlConnect))
                    {
                        connection.Open();
                        // OleDb ignores parameter names, so binding follows the order of para's
                        // rows, which must match the order in which the names appear; for example
                        // "where port=@port" becomes "where port=?".
                        OleDbCommand command = new OleDbCommand(System.Text.RegularExpressions.Regex.Replace(sqldo, @"@\w+", "?"), connection);
                        // para.Length counts every cell, so Length / 2 is the row count of a
                        // two-column array; a 3 x 2 array gives 6 / 2 = 3 pairs.
                        for (int i = 0; i < para.Length / 2; i++)
                        {
                            command.Parameters.AddWithValue(para[i, 0], para[i, 1]);
                        }
                        command.ExecuteNonQuery();
                        command.Dispose();
                    }
                }
                else
                {
                    using (MySqlConnection connection = new MySqlConnection(MastSqlConnect))
                    {
                        connection.Open();
                        // MySQL binds by name, so the statement keeps its @ names and the order of
                        // para's rows does not matter here.
                        MySqlCommand command = new MySqlCommand(sqldo, connection);
                        for (int i = 0; i < para.Length / 2; i++)
                        {
                            command.Parameters.AddWithValue(para[i, 0], para[i, 1]);
                        }
                        command.ExecuteNonQuery();
                        command.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                wf_writelog(DateTime.Now.ToString() + " 执行语句:" + sqldo + "\r\n错误:" + ex.ToString());
            }
        }

        /// <summary>
        /// Calls the stored procedure named sqldo with para's pairs; when havejg is exactly "N" it
        /// runs it without reading output and returns "", and otherwise it returns the first column
        /// of the first result row, or "" when there is none.
        /// </summary>
        public string wf_sqldo_procedure(string sqldo, string[,] para, string havejg)
        {
            try
            {
                string exm1 = "";
                if (MastSqlConnect.IndexOf("Provider=SQLOLEDB;") == 0)
                {
                    using (OleDbConnection connection = new OleDbConnection(MastSqlConnect))
                    {
                        connection.Open();

                        OleDbCommand command = new OleDbCommand();
                        command.Connection = connection;
                        command.CommandText = sqldo;
                        command.CommandType = CommandType.StoredProcedure;

                        // Parameters are added in the order of para's rows, and with OleDb that
                        // position is what the procedure's arguments receive.
                        for (int i = 0; i < para.Length / 2; i++)
                        {
                            command.Parameters.AddWithValue(para[i, 0], para[i, 1]);
                        }

                        if (havejg == "N")
                            command.ExecuteNonQuery();
                        else
                        {
                            OleDbDataReader reader = command.ExecuteReader();
                            // Only the first row's first column is kept; any further rows or
                            // columns are discarded.
                            if (reader.Read())
                                exm1 = reader[0].ToString();
                            reader.Close();
                        }
                        command.Dispose();

                        connection.Close();
                    }
                }
                else
                {
                    using (MySqlConnection connection = new MySqlConnection(MastSqlConnect))
                    {
                        connection.Open();

                        // The constructor already sets the text and the connection; the next two
                        // lines set them again before the command type is switched to
                        // StoredProcedure.
                        MySqlCommand command = new MySqlCommand(sqldo, connection);

                        command.Connection = connection;
                        command.CommandText = sqldo;
                        command.CommandType = CommandType.StoredProcedure;

                        for (int i = 0; i < para.Length / 2; i++)
                        {
                            command.Parameters.AddWithValue(para[i, 0], para[i, 1]);
                        }

                        if (havejg == "N")
                            command.ExecuteNonQuery();
                        else
                        {
                            MySqlDataReader reader = command.ExecuteReader();
                            if (reader.Read())
                                exm1 = reader[0].ToString();
                            reader.Close();
                        }
                        command.Dispose();

                        connection.Close();

                    }
                }

                return exm1;
            }
            catch (Exception ex)
            {
                wf_writelog(DateTime.Now.ToString() + " 执行语句:" + sqldo + "\r\n错误:" + ex.ToString());

                // On failure the result is "", the same as for no row.
                return "";
            }
        }
    }
}
