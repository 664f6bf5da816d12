// Stand-in for the Alipay SDK (AlipayAPI), which calls Alipay's servers: each call answers, as the
// gateway's JSON, from the gateway's records in Stubs.Ledger ("alipay"). Amounts in yuan.
using Newtonsoft.Json.Linq;
using Stubs;

namespace AlipayAPI
{
    public class AlipayConfig
    {
        internal static string Merchant = "";

        public AlipayConfig(string flagPayment)
        {
            Merchant = flagPayment;
        }
    }

    public static class AlipayApi
    {
        private const string Name = "alipay";

        public static string OrderQuery(string trade_no, string out_trade_no)
        {
            string[] pay = Ledger.Payment(Name, AlipayConfig.Merchant, trade_no, out_trade_no);
            if (pay == null)
            {
                return Fail("alipay_trade_query_response", "ACQ.TRADE_NOT_EXIST", "交易不存在");
            }
            return Success("alipay_trade_query_response", "trade_no", pay[2], "out_trade_no", pay[3], "total_amount", pay[4], "trade_status", "TRADE_SUCCESS");
        }

        public static string OrderRefund(string trade_no, string out_trade_no, string out_request_no, string refund_amount)
        {
            string[] pay = Ledger.Payment(Name, AlipayConfig.Merchant, trade_no, out_trade_no);
            if (pay == null)
            {
                return Fail("alipay_trade_refund_response", "ACQ.TRADE_NOT_EXIST", "交易不存在");
            }
            string[] refund = Ledger.Refund(Name, pay, out_request_no, Ledger.Amount(refund_amount));
            if (refund == null)
            {
                return Fail("alipay_trade_refund_response", "ACQ.REFUND_AMT_NOT_EQUAL_TOTAL", "退款金额超限");
            }
            return Success("alipay_trade_refund_response", "trade_no", pay[2], "out_trade_no", pay[3], "refund_fee", refund[5], "fund_change", "Y");
        }

        public static string OrderRefundQuery(string trade_no, string out_trade_no, string out_request_no)
        {
            string[] refund = Ledger.RefundOf(Name, AlipayConfig.Merchant, "", out_request_no);
            // The out_trade_no argument is ignored here, and a refund is found only when trade_no
            // matches. Alipay's refund query accepts either trade_no or out_trade_no.
            if (refund == null || refund[4] != trade_no)
            {
                return Fail("alipay_trade_fastpay_refund_query_response", "ACQ.TRADE_NOT_EXIST", "退款不存在");
            }
            return Success("alipay_trade_fastpay_refund_query_response", "trade_no", refund[4], "out_request_no", refund[3], "refund_amount", refund[5], "refund_status", refund[6] == "SUCCESS" ? "REFUND_SUCCESS" : refund[6]);
        }

        private static string Fail(string response, string subCode, string subMsg)
        {
            return Success(response, "code", "40004", "msg", "Business Failed", "sub_code", subCode, "sub_msg", subMsg);
        }

        private static string Success(string response, params string[] namesAndValues)
        {
            JObject answer = new JObject { { "code", "10000" }, { "msg", "Success" } };
            for (int i = 0; i < namesAndValues.Length; i += 2)
            {
                answer[namesAndValues[i]] = namesAndValues[i + 1];
            }
            return new JObject { { response, answer } }.ToString();
        }
    }
}
