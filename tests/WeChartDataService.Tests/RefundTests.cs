/*
 * Tests of the refund jobs on the manager, run against seeded tables. Each test seeds an order and
 * a refund, registers gateway entries through Pay or Ledger, runs one job, then reads the booked
 * values back with Value and the logged errors with Errors. The expected figures follow from a
 * paid order of 200, a branch earning of 500 and a platform balance of 1000.
 */
using Stubs;
using Xunit;

namespace WeChartDataService.Tests
{
    public class RefundTests : JobTest
    {
        /// <summary>
        /// Seeds a paid order and refund 21 for 50 or 250 against that order of 200. flagConfirm
        /// and refundId set whether the refund still waits to be sent ("0", empty) or was sent as
        /// R1 ("6").
        /// </summary>
        private static void SeedRefund(string flagPayment, decimal fee, string flagConfirm, string refundId)
        {
            SeedPaidOrder(flagPayment, "0");
            Seed(string.Format("insert into DS_BILLREFUND (ID,TRANSACTIONID,TOTALFEE,REFUNDFEE,TRADENO_REFUND,ORDERLIST_ID,TRADENO,USER_ID,SHOP_ID,ORDER_ID,FLAGPAYMENT,FLAGCONFIRM,REFUNDID) values (21,'P1',200,{0},'11',11,'T1',7,3,1,'{1}','{2}','{3}')", fee, flagPayment, flagConfirm, refundId));
        }

        [Theory]
        [InlineData("DS_wxapp", "950.00", "0.00")]
        [InlineData("DS_Alipay", "950.00", "0.00")]
        [InlineData("Remainer", "1000.00", "50.00")]
        public void WxOrderRefundConfirmSendsTheRefundAndBooksIt(string flagPayment, string platform, string remainer)
        {
            // A refund of 50 on a paid order: earning drops 500 to 450. Gateway payments take the
            // 50 from the platform balance (1000 to 950). Remainer payments leave that balance at
            // 1000 and credit the user's remainder 0 to 50.
            SeedRefund(flagPayment, 50, "0", "");
            Pay(flagPayment, "P1", "5", 200);

            manager.wx_orderRefundConfirm();

            Assert.Equal("6", Value("select FLAGCONFIRM from DS_BILLREFUND where ID=21"));
            Assert.Equal("450.00", Value("select EARNING from BRANCH where BRANCH_ID=3"));
            Assert.Equal(platform, Value("select TOTAL_FEE from DS_PLATFORM_ACCOUNT"));
            Assert.Equal(remainer, Value("select REMAINER from DS_USER where ID=7"));
            Assert.Equal("50.00", Value("select FEE from DS_WARTER_PAY where REFUND_ID=21"));
        }

        [Theory]
        [InlineData(50, false, "退款失败")]
        [InlineData(250, true, "退款金额不能超过订单金额")]
        public void WxOrderRefundConfirmSendsNothingUnpaidOrBeyondTheOrder(decimal fee, bool paid, string error)
        {
            // Without a gateway payment the refund of 50 fails. The refund of 250 exceeds the
            // order of 200 and is rejected before sending. Both cases leave REFUNDID null and
            // earning at 500.
            SeedRefund("DS_wxapp", fee, "0", "");
            if (paid)
            {
                Pay("DS_wxapp", "P1", "5", 200);
            }

            manager.wx_orderRefundConfirm();

            Assert.Equal("0", Value("select FLAGCONFIRM from DS_BILLREFUND where ID=21 and REFUNDID is null"));
            Assert.Equal("500.00", Value("select EARNING from BRANCH where BRANCH_ID=3"));
            Assert.Equal(error, Errors());
        }

        [Theory]
        [InlineData("DS_wxapp")]
        [InlineData("DS_Alipay")]
        public void WxOrderRefundQueryConfirmClosesARefundTheGatewayMade(string flagPayment)
        {
            SeedRefund(flagPayment, 50, "6", "R1");
            // Both entries stand for the same 50 refund: the wx one as 5000 hundredths, the other
            // as 50.00.
            Ledger.Add(flagPayment.Contains("wx") ? "wxpay" : "alipay", "REFUND", flagPayment, "R1", "21", "P1", flagPayment.Contains("wx") ? "5000" : "50.00", "SUCCESS");

            manager.wx_orderRefundQueryConfirm();

            Assert.Equal("1", Value("select FLAGCONFIRM from DS_BILLREFUND where ID=21"));
            Assert.Equal("2/50.00", Value("select FLAGREFUND||'/'||REFUNDFEE from DS_ORDER where ID=1"));
            Assert.Equal("2/50.00", Value("select FLAGREFUND||'/'||REFUNDFEE from DS_BILLPAYMENT where ID=5"));
            Assert.Equal("6/4/50.00", Value("select FLAGSTATE||'/'||FLAGAFTER||'/'||REFUNDFEE from DS_ORDERLIST where ID=11"));
            Assert.Equal("16", Value("select FLAGORDERREFUND from DS_ORDERREFUND where ORDERLIST_ID=11"));
        }

        [Theory]
        [InlineData("PROCESSING", "")]
        [InlineData("REFUNDCLOSE", "退款查询结果——退款关闭")]
        [InlineData("CHANGE", "退款查询结果——退款异常")]
        [InlineData(null, "退款失败")]
        public void WxOrderRefundQueryConfirmKeepsARefundNotYetDone(string status, string error)
        {
            SeedRefund("DS_wxapp", 50, "6", "R1");
            // With no ledger entry the query yields no status, which is expected to log the
            // failure text.
            if (status != null)
            {
                Ledger.Add("wxpay", "REFUND", "DS_wxapp", "R1", "21", "P1", "5000", status);
            }

            manager.wx_orderRefundQueryConfirm();

            // Any status but SUCCESS must keep the refund at "6" so a later run queries it again.
            Assert.Equal("6", Value("select FLAGCONFIRM from DS_BILLREFUND where ID=21"));
            Assert.Equal("0", Value("select FLAGSTATE from DS_ORDERLIST where ID=11"));
            Assert.Equal(error, Errors());
        }

        [Theory]
        [InlineData("DS_wxapp", true, "1.15", "998.85")]
        [InlineData("DS_Alipay", true, "150.00", "850.00")]
        [InlineData("DS_wxapp", false, "150.00", "1000.00")]
        public void WxOrderRefundConfirmALLRefundsAPaymentThatDidNotMatchOnce(string flagPayment, bool paid, string fee, string platform)
        {
            // A payment confirmed as "2" with an order still at "0" is what the ALL job treats as
            // unmatched and refunds in full.
            Seed("insert into DS_BILLPAYMENT (ID,TRANSACTIONID,TOTALFEE,TRADENO,USER_ID,FLAGPAYMENT,ORDER_ID,FLAGCONFIRM) values (5,'P9'," + fee + ",'T9',7,'" + flagPayment + "',1,'2')",
                "insert into DS_ORDER (ID,TRADENO,FLAGORDER) values (1,'T9','0')",
                "insert into DS_ORDERLIST (ID,ORDER_ID,FLAGSTATE) values (11,1,'0')",
                "insert into DS_BILLREFUND (ID) values (1)",
                "insert into DS_USER (ID) values (7)",
                "insert into DS_PLATFORM_ACCOUNT (FLAG_PAYMENT,TOTAL_FEE) values ('" + flagPayment + "',1000)");
            if (paid)
            {
                Pay(flagPayment, "P9", "5", Ledger.Amount(fee));
            }

            // Running the job twice proves it books once: 1.15 leaves 998.85 on the platform, not
            // 997.70.
            manager.wx_orderRefundConfirmALL();
            manager.wx_orderRefundConfirmALL();

            Assert.Equal(paid ? "1" : "0", Value("select FLAGCONFIRM from DS_BILLREFUND where TRANSACTIONID='P9' and TRADENO='T9' and (REFUNDID is not null or FLAGCONFIRM='0')"));
            Assert.Equal(paid ? "6/" + fee : "0/", Value("select FLAGORDER||'/'||REFUNDTRANFEE from DS_ORDER where ID=1"));
            Assert.Equal(paid ? "6" : "0", Value("select FLAGSTATE from DS_ORDERLIST where ID=11"));
            Assert.Equal(platform, Value("select TOTAL_FEE from DS_PLATFORM_ACCOUNT"));
            Assert.Equal(paid ? fee + "/无" : "", Value("select FEE||'/'||SHOP_ID from DS_WARTER_PAY where PAYMENT_ID='P9'"));
            // An unpaid payment is not refunded, and its balance stays at 1000.
            Assert.Equal(paid ? "" : "退款失败", Errors());
        }
    }
}
