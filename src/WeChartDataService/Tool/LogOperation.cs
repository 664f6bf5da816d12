/*
 * Writes one tab-separated line to OperationLog.txt for each operation call, in the order user,
 * page, action, tables, sql. WriteLog adds the timestamp.
 */
namespace ZHWYKJ.Tool
{
    public static class LogOperation
    {
        public static void LogOperationSql(string userId, string page, string action, string tables, string sql)
        {
            WriteLog.Append("OperationLog.txt", string.Join("\t", userId, page, action, tables, sql));
        }
    }
}
