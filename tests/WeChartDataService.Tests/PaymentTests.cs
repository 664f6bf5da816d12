/*
 * Tests the jobs that confirm payments and pay money out. They seed a payment bill and its orders,
 * record in the gateway ledger what the gateway would report, and run the job. Each test then
 * checks the bill's flag, coin balances, payouts and the errors logged in ALL_ERRORLOG or in
 * ErrorLog.txt. An unconfirmed bill is left in flag 6.
 */
using System.IO;
using System.Linq;
using Stubs;
using Xunit;

namespace WeChartDataService.Tests
{
    public class PaymentTests : JobTest
    {
        private static void SeedPayment(string flagPayment)
        {
            // Payment 5 (P1, trade T1) covers orders 1 and 2, of 120 and 80, 200 in all.
            Seed("insert into DS_BILLPAYMENT (ID,TRANSACTIONID,FLAGPAYMENT,TRADENO,PAYTYPE,FLAGCONFIRMAGAIN) values (5,'P1','" + flagPayment + "','T1','PAY','6')",
                "insert into DS_ORDER (ID,TRADENO,ALLPRICE) values (1,'T1',120)",
                "insert into DS_ORDER (ID,TRADENO,ALLPRICE) values (2,'T1',80)");
        }

        [Fact]
        public void WxOrderConfirmConfirmsAPaymentThatMatchesItsOrders()
        {
            SeedPayment("DS_wxapp");
            // Out_trade_no "5" is the bill's ID, and 200 yuan is recorded as 20000 fen, matching
            // the orders.
            Pay("DS_wxapp", "P1", "5", 200);

            manager.wx_orderConfirm();

            Assert.Equal("1", Value("select FLAGCONFIRMAGAIN from DS_BILLPAYMENT where ID=5"));
        }

        [Theory]
        [InlineData("5", 199.99, "订单金额与微信金额不符")]
        [InlineData("6", 200, "业务出错")]
        [InlineData(null, 0, "业务出错")]
        public void WxOrderConfirmLeavesAMismatchedOrUnpaidPaymentOpen(string outTradeNo, decimal paid, string error)
        {
            SeedPayment("DS_wxapp");
            if (outTradeNo != null)
            {
                Pay("DS_wxapp", "P1", outTradeNo, paid);
            }

            manager.wx_orderConfirm();

            Assert.Equal("6", Value("select FLAGCONFIRMAGAIN from DS_BILLPAYMENT where ID=5"));
            Assert.Equal(error, Errors());
        }

        [Theory]
        [InlineData(true, "1", "")]
        [InlineData(false, "6", "Business Failed")]
        public void AlipayOrderConfirmConfirmsOnlyARecordedPayment(bool paid, string flag, string error)
        {
            SeedPayment("DS_Alipay");
            if (paid)
            {
                // Alipay records the amount in yuan, unconverted.
                Pay("DS_Alipay", "P1", "5", 200);
            }

            manager.alipay_orderConfirm();

            Assert.Equal(flag, Value("select FLAGCONFIRMAGAIN from DS_BILLPAYMENT where ID=5"));
            Assert.Equal(error, Errors());
        }

        [Fact]
        public void SetErrorWritesTheSameErrorOnceADay()
        {
            SeedPayment("DS_wxapp");

            manager.wx_orderConfirm();
            // Both runs fall on the same day and there is no gateway record, so only one error row
            // is logged, signed "wx_transactionId_" plus the transaction ID.
            manager.wx_orderConfirm();
            Assert.Equal("1", Value("select count(*) from ALL_ERRORLOG where ERRORSIGN='wx_transactionId_P1'"));

            // Moving the first error back 1.1 days lets the next run log the same error again.
            Seed("update ALL_ERRORLOG set TIMECREATE=" + Ago(1.1));
            manager.wx_orderConfirm();
            Assert.Equal("2", Value("select count(*) from ALL_ERRORLOG where ERRORSIGN='wx_transactionId_P1'"));
        }

        [Theory]
        [InlineData("10", "1", "1000.00", "")]
        [InlineData("9", "2", "900.00", "查账成功，交易金额与微信查询订单金额不一致，sql成功")]
        [InlineData(null, "6", "0.00", "查账失败,错误代码：ORDERNOTEXIST")]
        public void WxOrderConfirmZSCreditsTheCoinsOfWhatWasPaid(string paid, string flag, string coins, string error)
        {
            // A coin purchase of 10 for 1000 coins, still unconfirmed (flag 6).
            Seed("insert into EL_BILLPAYMENT (ID,USER_ID,TRADENO,FLAGPAYMENT,FEE,COINKINDID,COINNUM,FLAGCONFIRM) values (1,7,'Z1','ZS_wxapp',10,1,1000,'6')",
                "insert into T_USER (USER_ID) values (7)",
                "insert into DS_BILLWATER (ID) values (1)");
            if (paid != null)
            {
                Pay("ZS_wxapp", "PZ", "Z1", decimal.Parse(paid));
            }

            manager.wx_orderConfirmZS();

            Assert.Equal(flag, Value("select FLAGCONFIRM from EL_BILLPAYMENT where ID=1"));
            Assert.Equal(coins, Value("select USERCOINNUM from T_USER where USER_ID=7"));
            // A coin flow row exists only when something was paid.
            Assert.Equal(paid == null ? "0" : "1", Value("select count(*) from EL_COINFLOW where USERID=7"));
            Assert.Equal(error, Errors());
        }

        [Theory]
        [InlineData(true, "1")]
        [InlineData(false, "0")]
        public void DSCashPaysAnApprovedWithdrawalOnce(bool merchantHasMoney, string flagPayBank)
        {
            // An approved withdrawal of 100 by user 7, trade C1, paid by WeChat to openid7.
            Seed("insert into DS_BILLCASH (USERID,TRADENO,BANKNO,TRUENAME,FEE,FLAGPAYMENT,FLAGAPPROVED,FLAGCASH) values (7,'C1','openid7','张三',100,'DS_wxapp','1','WeChat')");
            if (merchantHasMoney)
            {
                // Gives merchant DS_wxapp a balance of 500 yuan, recorded as 50000 fen.
                Pay("DS_wxapp", "P1", "5", 500);
            }

            manager.DS_Cash();
            // Run a second time; a single payout under C1 shows it is not paid twice.
            manager.DS_Cash();

            Assert.Equal(flagPayBank, Value("select FLAGPAYBANK from DS_BILLCASH where TRADENO='C1'"));
            if (merchantHasMoney)
            {
                Assert.Equal("SUCCESS/1.00", Value("select STATUS||'/'||CMMSAMT from DS_BILLCASH where TRADENO='C1' and PAYMENTNO is not null and TIMESUCCESS is not null"));
                Assert.Single(Ledger.Find("wxpay", "PAYOUT", f => f[2] == "C1"));
            }
            else
            {
                // With no payment on record the balance is zero, so the payout is refused and
                // FLAGPAYBANK stays 0.
                Assert.Contains("NOTENOUGH", File.ReadAllText(Path.Combine(Dir, "ErrorLog.txt")));
            }
        }

        [Fact]
        public void WxDSPayWeChatPaysIntoTheWallet()
        {
            Pay("DS_wxapp", "P1", "5", 500);

            manager.wx_DS_PayWeChat("W1", "openid7", "张三", "奖励", "1000", "DS_wxapp");

            // The amount passed as text ends up as field 4 of the payout unchanged.
            Assert.Equal("1000", Ledger.Find("wxpay", "PAYOUT", f => f[2] == "W1").Single()[4]);
        }
    }
}
