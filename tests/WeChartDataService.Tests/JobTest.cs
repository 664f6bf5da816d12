/*
 * Shared base for the job tests. Its constructor deletes every row of every table in the
 * connection's current schema. It also removes the gateway ledgers, the SMS outbox and the two log
 * files from the program folder. Helpers seed rows, read single values, read the logged errors,
 * build to_date expressions for past times and record gateway payments. Test parallelization is
 * turned off for the whole assembly because all tests share one database and these files.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using CalroLix;
using Mydb;
using Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WeChartDataService.Tests
{
    /// <summary>
    /// Each test starts on empty tables and empty gateway records, and runs the jobs through WxPayManager.
    /// </summary>
    public abstract class JobTest
    {
        /// <summary>
        /// A new manager for each test instance; private protected limits access to subclasses in
        /// this assembly.
        /// </summary>
        private protected WxPayManager manager = new WxPayManager();
        protected static string Dir = AppDomain.CurrentDomain.BaseDirectory;

        protected JobTest()
        {
            List<string> deletes = new List<string>();
            // Lists the tables of the connection's current schema only.
            foreach (DataRow row in DBHelper.ExecuteSelectCommand("select table_name from information_schema.tables where table_schema=database()").Rows)
            {
                deletes.Add("delete from " + row[0]);
            }
            // All deletes run in one transaction; if one fails, all are rolled back and DBHelper
            // returns 0 without throwing, so the test still runs on the old rows.
            DBHelper.ExecuteNonQueryNum(deletes);
            foreach (string file in new[] { "wxpay.ledger", "alipay.ledger", "sms-outbox.txt", "ErrorLog.txt", "OperationLog.txt" })
            {
                // File.Delete does nothing when a file does not exist, so a first run needs no
                // checks.
                File.Delete(Path.Combine(Dir, file));
            }
        }

        protected static void Seed(params string[] inserts)
        {
            foreach (string sql in inserts)
            {
                // Fails both on an error and on a statement that changed no rows, since DBHelper
                // returns false for both; the message is the SQL itself.
                Assert.True(DBHelper.ExecuteNonQuery(sql), sql);
            }
        }

        protected static string Value(string sql)
        {
            // Gives "" for NULL, for no row and for an error alike.
            return DBHelper.ExecuteScalar(sql);
        }

        protected static string Errors()
        {
            // Joins every logged ERRORMSG with commas, so "" means no error was logged and a
            // single error comes back as its bare message.
            return Value("select WM_CONCAT(ERRORMSG) from ALL_ERRORLOG");
        }

        protected static string Ago(double days)
        {
            // Ago(0.5) gives the moment twelve hours ago; a negative value such as -1 gives a time
            // in the future.
            return string.Format("to_date('{0}','YYYY-MM-DD HH24:MI:SS')", DateTime.Now.AddDays(-days).ToString("yyyy-MM-dd HH:mm:ss"));
        }

        /// <summary>
        /// The gateway of the flag records a payment (WeChat Pay in fen, Alipay in yuan).
        /// </summary>
        protected static void Pay(string flagPayment, string transactionId, string outTradeNo, decimal yuan)
        {
            // The gateway is chosen by a case-sensitive "wx": "DS_wxapp" and "ZS_wxapp" go to
            // wxpay, "DS_Alipay" to alipay.
            if (flagPayment.Contains("wx"))
            {
                // Converts to fen, e.g. 200 yuan is recorded as "20000" and 199.99 as "19999.00".
                Ledger.Add("wxpay", "PAY", flagPayment, transactionId, outTradeNo, Ledger.Text(yuan * 100));
            }
            else
            {
                Ledger.Add("alipay", "PAY", flagPayment, transactionId, outTradeNo, Ledger.Text(yuan));
            }
        }

        /// <summary>
        /// Order 1 of user 7 at shop 3 (trade T1, 200.00) with item 11 (2 x 100.00 of product 31), paid as payment 5 (P1).
        /// </summary>
        protected static void SeedPaidOrder(string flagPayment, string flagState)
        {
            // flagPayment goes into the order, the payment and the platform account, and flagState
            // into the item; 2 x 100 matches both ALLPRICE and TOTALFEE at 200.
            Seed("insert into DS_ORDER (ID,USER_ID,SHOP_ID,TRADENO,FLAGPAYMENT,ALLPRICE,FLAGORDER,FLAGCONFIRM) values (1,7,3,'T1','" + flagPayment + "',200,'1','1')",
                "insert into DS_ORDERLIST (ID,ORDER_ID,USER_ID,SHOP_ID,SHANGPIN_ID,SHANGPIN_NAME,SHANGPIN_PRICE,SHANGPIN_NUM,FLAGSTATE) values (11,1,7,3,31,'苹果',100,2,'" + flagState + "')",
                "insert into DS_BILLPAYMENT (ID,TRANSACTIONID,TRADENO,FLAGPAYMENT,TOTALFEE,FLAGCONFIRM,FLAGCONFIRMAGAIN) values (5,'P1','T1','" + flagPayment + "',200,'1','1')",
                "insert into DS_SHANGPIN (ID,KUCUN,SOLDNUM) values (31,5,2)",
                "insert into DS_USER (ID) values (7)",
                "insert into BRANCH (BRANCH_ID,EARNING) values (3,500)",
                "insert into DS_PLATFORM_ACCOUNT (FLAG_PAYMENT,TOTAL_FEE) values ('" + flagPayment + "',1000)",
                "insert into DS_WARTER_PAY (ID) values ('1')",
                "insert into DS_ORDERREFUND (ID) values (1)",
                "insert into DS_BILLREFUND (ID,FLAGCONFIRM) values (1,'1')");
        }
    }
}
