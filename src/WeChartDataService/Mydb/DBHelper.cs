/*
 * Runs SQL against the database named by the "ConnectionString" entry in the application config.
 * Each public call opens its own connection and goes through Run, or through RunTransaction when
 * several statements must succeed or fail together. No call throws on a database error: the
 * exception is logged with WriteLog.AddErrorLog together with the SQL, and the caller gets an
 * empty DataTable, "", false or 0. A failure therefore looks the same as a query that found or
 * changed nothing.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.OracleClient;
using System.Text.RegularExpressions;
using ZHWYKJ.Tool;

namespace Mydb
{
    public static class DBHelper
    {
        /// <summary>
        /// Read once, when the class is first used; if the config entry is missing, that first use
        /// fails with a TypeInitializationException.
        /// </summary>
        private static string connString = ConfigurationManager.ConnectionStrings["ConnectionString"].ConnectionString;

        public static DataTable ExecuteSelectCommand(string sql)
        {
            // On failure Run returns the empty table passed here, so an error cannot be told apart
            // from a query with no rows.
            return Run(sql, new DataTable(), cmd =>
            {
                DataTable dt = new DataTable();
                new OracleDataAdapter(cmd).Fill(dt);
                return dt;
            });
        }

        public static string ExecuteScalar(string sql)
        {
            // Convert.ToString gives "" for a null or DBNull result, so a NULL value, no row at
            // all and an error all come back as "".
            return Run(sql, "", cmd => Convert.ToString(cmd.ExecuteScalar()));
        }

        public static bool ExecuteNonQuery(string sql)
        {
            return ExecuteNonQuery(sql, new OracleParameter[0]);
        }

        public static bool ExecuteNonQuery(string sql, OracleParameter[] parameters)
        {
            return Run(sql, false, cmd =>
            {
                cmd.Parameters.AddRange(parameters);
                // True only when at least one row changed, so an update that matches nothing
                // returns false, just as an error does.
                return cmd.ExecuteNonQuery() > 0;
            });
        }

        /// <summary>
        /// 事务执行，返回影响的总行数，出错时回滚并返回0
        /// </summary>
        public static int ExecuteNonQueryNum(List<string> sqls)
        {
            return ExecuteNonQueryNum(sqls, new OracleParameter[0]);
        }

        /// <summary>
        /// 同上，每条语句带上其中用到的参数（:名称）
        /// </summary>
        public static int ExecuteNonQueryNum(List<string> sqls, OracleParameter[] parameters)
        {
            string id = null;
            // A null table name means no new ID is read and the default isolation level is used;
            // id is only a dummy here.
            return RunTransaction(sqls, parameters, null, ref id);
        }

        /// <summary>
        /// 执行退款记录的insert，id返回新记录的ID
        /// </summary>
        public static void ExecuteNonQueryRefund(string sql, ref string id)
        {
            // The table name is taken from the first "insert into NAME"; without such a clause it
            // is "", and the later max(ID) query fails, so the insert is rolled back and logged.
            string table = Regex.Match(sql, @"insert\s+into\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
            RunTransaction(new List<string> { sql }, new OracleParameter[0], table, ref id);
        }

        /// <summary>
        /// empty is the value returned on any exception; work must finish using the command before
        /// the connection is disposed on return.
        /// </summary>
        private static T Run<T>(string sql, T empty, Func<OracleCommand, T> work)
        {
            try
            {
                using (OracleConnection conn = new OracleConnection(connString))
                {
                    conn.Open();
                    return work(new OracleCommand(sql, conn));
                }
            }
            catch (Exception ex)
            {
                WriteLog.AddErrorLog("DBHelper", sql + Environment.NewLine + ex);
                return empty;
            }
        }

        private static int RunTransaction(List<string> sqls, OracleParameter[] parameters, string idTable, ref string id)
        {
            try
            {
                using (OracleConnection conn = new OracleConnection(connString))
                {
                    conn.Open();
                    //取新记录ID时用可串行化事务，其他进程同时提交的记录不会被当作本条记录
                    OracleTransaction tran = conn.BeginTransaction(idTable != null ? IsolationLevel.Serializable : IsolationLevel.Unspecified);
                    try
                    {
                        int num = 0;
                        foreach (string sql in sqls)
                        {
                            OracleCommand cmd = new OracleCommand(sql, conn, tran);
                            // Each statement gets only the parameters whose ":name" occurs in its
                            // text; this is a substring test, so a parameter named ID is also
                            // added where ":IDNO" appears.
                            cmd.Parameters.AddRange(Array.FindAll(parameters, p => sql.Contains(":" + p.ParameterName)));
                            num += cmd.ExecuteNonQuery();
                        }
                        // The ID is read inside the same transaction, before the commit, and only
                        // when a row was written; otherwise id keeps the caller's value.
                        if (idTable != null && num > 0)
                        {
                            id = Convert.ToString(new OracleCommand("select max(ID) from " + idTable, conn, tran).ExecuteScalar());
                        }
                        tran.Commit();
                        // Returns the sum of affected rows, e.g. statements changing 1 and 3 rows
                        // return 4.
                        return num;
                    }
                    catch
                    {
                        // Undoes every statement already run, then rethrows so the outer catch
                        // logs the error and returns 0.
                        tran.Rollback();
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog.AddErrorLog("DBHelper", string.Join(";", sqls) + Environment.NewLine + ex);
                return 0;
            }
        }
    }
}
