// Stand-in for the WeChat Pay SDK (WxPayAPI), which calls WeChat's servers: each call answers from
// the gateway's records in Stubs.Ledger ("wxpay") as the gateway would. Amounts in fen.
using System;
using System.Data;
using System.IO;
using Stubs;

namespace WxPayAPI
{
    public class WxPayConfig
    {
        internal static string Merchant = "";

        public WxPayConfig(string flagPayment)
        {
            Merchant = flagPayment;
        }
    }

    public static class OrderQuery
    {
        public static DataTable Run(string transaction_id, string out_trade_no)
        {
            string[] pay = Ledger.Payment(Gateway.Name, WxPayConfig.Merchant, transaction_id, out_trade_no);
            if (pay == null)
            {
                return Gateway.Fail("ORDERNOTEXIST", "此交易订单号不存在");
            }
            return Gateway.Success("trade_state", "SUCCESS", "transaction_id", pay[2], "out_trade_no", pay[3], "total_fee", pay[4]);
        }
    }

    public static class Refund
    {
        public static DataTable Run(string transaction_id, string out_trade_no, string out_refund_no, string total_fee, string refund_fee)
        {
            string[] pay = Ledger.Payment(Gateway.Name, WxPayConfig.Merchant, transaction_id, out_trade_no);
            if (pay == null)
            {
                return Gateway.Fail("ORDERNOTEXIST", "订单不存在");
            }
            string[] refund = Ledger.Amount(total_fee) == Ledger.Amount(pay[4]) ? Ledger.Refund(Gateway.Name, pay, out_refund_no, Ledger.Amount(refund_fee)) : null;
            if (refund == null)
            {
                return Gateway.Fail("INVALID_REQUEST", "订单金额或退款金额与之前请求不一致");
            }
            return Gateway.Success("transaction_id", pay[2], "out_trade_no", pay[3], "total_fee", pay[4], "refund_id", refund[2]);
        }
    }

    public static class RefundQuery
    {
        public static DataTable Run(string refund_id, string out_refund_no, string transaction_id, string out_trade_no)
        {
            // Only refund_id and out_refund_no are used in this stub. The WeChat Pay refund query
            // also accepts transaction_id or out_trade_no alone.
            string[] refund = Ledger.RefundOf(Gateway.Name, WxPayConfig.Merchant, refund_id, out_refund_no);
            if (refund == null)
            {
                return Gateway.Fail("REFUNDNOTEXIST", "退款订单查询失败");
            }
            return Gateway.Success("transaction_id", refund[4], "refund_id_0", refund[2], "refund_fee_0", refund[5], "refund_status_0", refund[6]);
        }
    }

    public static class PayBank
    {
        public static DataTable Run(string partner_trade_no, string enc_bank_no, string enc_true_name, string bank_code, string desc, string amount)
        {
            // The bank number, name, bank code and desc arguments are ignored in this stub. The
            // real SDK sends them to WeChat's gateway.
            decimal fen = Ledger.Amount(amount);
            return Gateway.Payout(partner_trade_no, fen, Math.Min(2500, Math.Max(100, Math.Ceiling(fen / 1000))));
        }
    }

    public static class PayWeChat
    {
        public static DataTable Run(string partner_trade_no, string openid, string re_user_name, string desc, string amount)
        {
            // The openid, re_user_name and desc arguments are ignored in this stub. The real SDK
            // sends them to WeChat's gateway.
            return Gateway.Payout(partner_trade_no, Ledger.Amount(amount), 0);
        }
    }

    public static class Log
    {
        public static void Error(string className, string content)
        {
            File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WxPayLog.txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " ERROR " + className + ": " + content + Environment.NewLine);
        }
    }

    internal static class Gateway
    {
        public const string Name = "wxpay";
        private static string[] columns = { "return_code", "return_msg", "result_code", "err_code", "err_code_des", "trade_state", "transaction_id", "out_trade_no", "total_fee", "refund_id", "refund_id_0", "refund_fee_0", "refund_status_0", "payment_no", "partner_trade_no", "cmms_amt" };

        public static DataTable Payout(string partnerTradeNo, decimal amount, decimal fee)
        {
            string[] payout = Ledger.Payout(Name, WxPayConfig.Merchant, partnerTradeNo, amount, fee);
            if (payout == null)
            {
                return Fail("NOTENOUGH", "余额不足");
            }
            return Success("partner_trade_no", payout[2], "payment_no", payout[3], "cmms_amt", payout[5]);
        }

        public static DataTable Fail(string errCode, string errCodeDes)
        {
            return Success("result_code", "FAIL", "err_code", errCode, "err_code_des", errCodeDes);
        }

        public static DataTable Success(params string[] namesAndValues)
        {
            DataTable dt = new DataTable();
            foreach (string column in columns)
            {
                dt.Columns.Add(column);
            }
            DataRow row = dt.Rows.Add("SUCCESS", "OK", "SUCCESS");
            for (int i = 0; i < namesAndValues.Length; i += 2)
            {
                row[namesAndValues[i]] = namesAndValues[i + 1];
            }
            return dt;
        }
    }
}
