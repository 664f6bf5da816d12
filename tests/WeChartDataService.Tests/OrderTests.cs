/*
 * Tests the order jobs of WxPayManager: closing stale refund requests, ending the after-sales
 * window, cancelling unpaid orders, crediting shop earnings, confirming receipt, putting reserved
 * products on sale and giving new shops their couriers. Each test seeds the fewest rows the job
 * needs, runs it, and reads the results back as single strings joined with ||. Some jobs are run
 * twice to show that a second run does not repeat the work.
 */
using System.IO;
using Xunit;

namespace WeChartDataService.Tests
{
    public class OrderTests : JobTest
    {
        [Fact]
        public void WxOrderRefundCloseApprovesAnUnansweredRefundRequestForTheRefundJob()
        {
            SeedPaidOrder("DS_wxapp", "0");
            // Request 2 asks for 50 on item 11 and has gone unanswered (flag 0) for six days.
            Seed("insert into DS_ORDERREFUND (ID,USER_ID,SHOP_ID,ORDERLIST_ID,FLAGORDERREFUND,REFUNFLAG,REFUNDFEE,TIMEWRITE) values (2,7,3,11,'0','0',50," + Ago(6) + ")");
            // The gateway holds P1 at 200 yuan under out_trade_no "5", the ID of the seeded
            // payment row.
            Pay("DS_wxapp", "P1", "5", 200);

            manager.wx_orderRefundClose();

            // A refund bill of 50.00 in flag 0 is expected for item 11, carrying transaction P1
            // and the item ID "11" as TRADENO_REFUND.
            Assert.Equal("50.00/0/P1", Value("select REFUNDFEE||'/'||FLAGCONFIRM||'/'||TRANSACTIONID from DS_BILLREFUND where ORDERLIST_ID=11 and TRADENO_REFUND='11'"));
            // The job adds a request row; with rows 1 and 2 already seeded it is expected as ID 3,
            // in flag 15.
            Assert.Equal("15", Value("select FLAGORDERREFUND from DS_ORDERREFUND where ID=3"));
            // The two units of item 11 go back to stock: 5 + 2 = 7 in stock and 2 - 2 = 0 sold.
            Assert.Equal("7/0", Value("select KUCUN||'/'||SOLDNUM from DS_SHANGPIN where ID=31"));

            // Run after the close job, so the refund bill it wrote can be sent on.
            manager.wx_orderRefundConfirm();

            // The bill now has a REFUNDID and flag 6.
            Assert.Equal("6", Value("select FLAGCONFIRM from DS_BILLREFUND where ORDERLIST_ID=11 and REFUNDID is not null"));
        }

        [Theory]
        [InlineData("11", "2", "8", "")]
        [InlineData("9", "2", "11", "")]
        [InlineData("5", "1", "10", "")]
        [InlineData("5", "2", "2", "在退款表中标志错误")]
        [InlineData("1", "0", "0", "退款表中订单标志错误")]
        public void WxOrderRefundCloseClosesStaleRequestsByTheirFlags(string flagOrderRefund, string flagState, string newState, string error)
        {
            SeedPaidOrder("DS_wxapp", flagState);
            Seed("insert into DS_ORDERREFUND (ID,USER_ID,SHOP_ID,ORDERLIST_ID,FLAGORDERREFUND,REFUNFLAG,REFUNDFEE,TIMEWRITE) values (2,7,3,11,'" + flagOrderRefund + "','0',50," + Ago(6) + ")");

            manager.wx_orderRefundClose();

            Assert.Equal(newState, Value("select FLAGSTATE from DS_ORDERLIST where ID=11"));
            // On an error no request row 3 is written, so Value returns "".
            Assert.Equal(error == "" ? "15" : "", Value("select FLAGORDERREFUND from DS_ORDERREFUND where ID=3"));
            Assert.Equal(error, Errors());
        }

        [Fact]
        public void WxOrderRefundApplyCloseEndsTheAfterSalesWindowOfItemsAndOrders()
        {
            Seed("insert into DS_SHANGPIN (ID,REFUNDAPPLY) values (31,7)",
                "insert into DS_ORDER (ID,FLAGORDER) values (1,'3')",
                "insert into DS_ORDER (ID,FLAGORDER) values (2,'3')",
                "insert into DS_ORDERLIST (ID,ORDER_ID,SHANGPIN_ID,SHOP_ID,FLAGSTATE,TIMECOMPLETE) values (11,1,31,3,'3'," + Ago(8) + ")",
                "insert into DS_ORDERLIST (ID,ORDER_ID,SHANGPIN_ID,SHOP_ID,FLAGSTATE,TIMECOMPLETE) values (12,2,31,3,'3'," + Ago(6) + ")");

            manager.wx_orderRefundApplyClose();

            // Only the item completed eight days ago is closed, and its order gets FLAGAFTER 4.
            Assert.Equal("4/4", Value("select FLAGSTATE||'/'||FLAGAFTER from DS_ORDERLIST where ID=11"));
            // || treats the NULL FLAGAFTER as empty, which gives "3/".
            Assert.Equal("3/", Value("select FLAGSTATE||'/'||FLAGAFTER from DS_ORDERLIST where ID=12"));
            Assert.Equal("4", Value("select FLAGAFTER from DS_ORDER where ID=1"));
            // Order 2, whose item stays open, is still given FLAGAFTER 0.
            Assert.Equal("0", Value("select FLAGAFTER from DS_ORDER where ID=2"));
        }

        [Fact]
        public void OrderNOMoneyCancelCancelsOrdersUnpaidForADayAndRestocks()
        {
            // Order 1 was placed 1.1 days ago, past one day; order 2 was placed half a day ago and
            // stays at 0.
            Seed("insert into DS_ORDER (ID,USER_ID,FLAGORDER,TIMEORDER) values (1,7,'0'," + Ago(1.1) + ")",
                "insert into DS_ORDER (ID,USER_ID,FLAGORDER,TIMEORDER) values (2,7,'0'," + Ago(0.5) + ")",
                "insert into DS_ORDERLIST (ID,ORDER_ID,USER_ID,SHANGPIN_ID,SHANGPIN_NUM) values (11,1,7,31,2)",
                "insert into DS_SHANGPIN (ID,KUCUN,SOLDNUM) values (31,5,2)");

            manager.orderNOMoneyCancel();

            Assert.Equal("5/4", Value("select FLAGORDER||'/'||FLAGCONFIRM from DS_ORDER where ID=1 and TIMECANCEL is not null"));
            Assert.Equal("0", Value("select FLAGORDER from DS_ORDER where ID=2"));
            Assert.Equal("5", Value("select FLAGSTATE from DS_ORDERLIST where ID=11"));
            // The two units return to stock: 5 + 2 = 7 in stock and 2 - 2 = 0 sold.
            Assert.Equal("7/0", Value("select KUCUN||'/'||SOLDNUM from DS_SHANGPIN where ID=31"));
        }

        [Fact]
        public void WxOrderShopEarningCreditsTheShopAndTheSharer()
        {
            // Order total 200 less 50 refunded leaves 150; the branch takes CASH_PERCENT 90 and
            // SHARE_PERCENT 5, and user 8 owns share number S1.
            Seed("insert into DS_ORDER (ID,SHOP_ID,USER_ID,ALLPRICE,REFUNDFEE,FLAGAFTER,SHARE_NUMBER) values (1,3,7,200,50,'4','S1')",
                "insert into BRANCH (BRANCH_ID,EARNINGCASH,CASH_PERCENT,SHARE_PERCENT) values (3,10,90,5)",
                "insert into DS_USER (ID,SHARE_NUMBER) values (8,'S1')");

            manager.wx_orderShopEarning();
            // Run a second time; FLAGSHOP 1 and the totals below show that nothing is credited
            // twice.
            manager.wx_orderShopEarning();

            // 135.00 is 90% of 150 and 7.50 is 5% of 150.
            Assert.Equal("1/135.00/7.50", Value("select FLAGSHOP||'/'||PLATFORM_MONEY||'/'||SHARE_MONEY from DS_ORDER where ID=1"));
            // 10 + 150 = 160.
            Assert.Equal("160.00", Value("select EARNINGCASH from BRANCH where BRANCH_ID=3"));
            Assert.Equal("7.50", Value("select SHARE_MONEY from DS_USER where ID=8"));
            // The history row keeps both sides: branch cash 10.00 to 160.00 and the sharer 0.00 to
            // 7.50.
            Assert.Equal("10.00/160.00/0.00/7.50", Value("select EARNING_CASH_BEFORE||'/'||EARNING_CASH||'/'||SHARE_NUMBER_BEFORE||'/'||SHARE_NUMBER_AFTER from DS_WARTER_SHOP where ORDER_ID=1"));
        }

        [Fact]
        public void OrderUserConfirmReceivesOrdersShippedTenDaysAgoWithNoOpenRequest()
        {
            Seed("insert into DS_ORDER (ID,USER_ID,SHOP_ID,FLAGORDER,TIMEFAHUO) values (1,7,3,'2'," + Ago(11) + ")",
                "insert into DS_ORDER (ID,USER_ID,SHOP_ID,FLAGORDER,TIMEFAHUO) values (2,7,3,'2'," + Ago(11) + ")",
                "insert into DS_ORDERLIST (ID,ORDER_ID,USER_ID,SHANGPIN_ID) values (11,1,7,31)",
                "insert into DS_ORDERLIST (ID,ORDER_ID,USER_ID,SHANGPIN_ID,FLAGSTATE) values (12,2,7,32,'0')",
                "insert into DS_EVALUATE (ID) values (1)");

            manager.Order_UserConfirm();

            Assert.Equal("3", Value("select FLAGORDER from DS_ORDER where ID=1 and TIMECOMPLETE is not null"));
            Assert.Equal("1", Value("select count(*) from DS_ORDERLIST where ID=11 and TIMECOMPLETE is not null"));
            // An evaluation row is created for the received item, carrying its product, flag 0 and
            // shop.
            Assert.Equal("31/0/3", Value("select SHANGPIN_ID||'/'||FLAG||'/'||SHOP_ID from DS_EVALUATE where ORDER_ID=1"));
            Assert.Equal("2", Value("select FLAGORDER from DS_ORDER where ID=2"));
            Assert.Contains("Order_UserConfirm", File.ReadAllText(Path.Combine(Dir, "OperationLog.txt")));
        }

        [Fact]
        public void DSShangPinReservePutsReservedProductsOnSaleAtTheirTime()
        {
            // Product 31's sale time was 0.1 days (2.4 hours) ago; product 32's is a day ahead and
            // must stay reserved.
            Seed("insert into DS_SHANGPIN (ID,SHOP_ID,SHANGPINNAME,PRICE,FLAGSHANGJIA,TIME_SALE) values (31,3,'苹果',10,'2'," + Ago(0.1) + ")",
                "insert into DS_SHANGPIN (ID,SHOP_ID,SHANGPINNAME,PRICE,FLAGSHANGJIA,TIME_SALE) values (32,3,'梨',10,'2'," + Ago(-1) + ")",
                "insert into DS_SHANGPINDETAILS (SHANGPIN_ID,KEY,DETAILS,TXT) values (31,'产地','山东','t')",
                "insert into DS_SHANGPINDETAILS (SHANGPIN_ID,KEY,DETAILS,TXT) values (31,'说明','Farmer''s choice','t')");

            manager.DS_ShangPinReserve();

            Assert.Equal("1", Value("select FLAGSHANGJIA from DS_SHANGPIN where ID=31"));
            Assert.Equal("2", Value("select FLAGSHANGJIA from DS_SHANGPIN where ID=32"));
            Assert.Equal("苹果/1", Value("select SHANGPINNAME||'/'||FLAGSHANGJIA from DS_SHANGPIN_EDIT where SHANGPIN_ID=31"));
            string details = Value("select DETAILS from DS_SHANGPIN_EDIT where SHANGPIN_ID=31");
            // The details are copied with the field name KEY kept as it is, and the apostrophe
            // survives.
            Assert.Contains("\"KEY\":\"产地\"", details);
            Assert.Contains("Farmer's choice", details);
        }

        [Fact]
        public void SetShopTranCompanyGivesShopsOpenedTodayTheCouriersOnce()
        {
            // Shop 3 opened now and shop 4 two days ago, both with DS_FLAG 1.
            Seed("insert into BRANCH (BRANCH_ID,TIMESHOP,DS_FLAG) values (3," + Ago(0) + ",'1')",
                "insert into BRANCH (BRANCH_ID,TIMESHOP,DS_FLAG) values (4," + Ago(2) + ",'1')",
                "insert into T_TRANCOMPANY (TRANCOMPANY,TRANCOMPANYPY) values ('顺丰','SF')",
                "insert into T_TRANCOMPANY (TRANCOMPANY,TRANCOMPANYPY) values ('圆通','YT')");

            manager.SetShopTranCompany();
            // Run a second time; getting exactly "SF,YT" shows the couriers were not added again.
            manager.SetShopTranCompany();

            Assert.Equal("SF,YT", Value("select WM_CONCAT(TRANCOMPANYPY) from T_TRANSHOP where SHOPID=3"));
            Assert.Equal("0", Value("select count(*) from T_TRANSHOP where SHOPID=4"));
        }
    }
}
