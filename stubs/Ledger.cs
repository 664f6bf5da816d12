// Part of the WeChat Pay and Alipay stand-ins: each gateway's own records, kept as tab-separated lines
// in a file beside the program (wxpay.ledger, alipay.ledger). Nothing is paid until a line records it:
//   PAY     merchant transaction_id out_trade_no total
//   REFUND  merchant refund_id out_refund_no transaction_id amount status
//   PAYOUT  merchant partner_trade_no payment_no amount fee
// Amounts in the gateway's unit (WeChat Pay: fen, Alipay: yuan).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Stubs
{
    public static class Ledger
    {
        public static void Add(string gateway, params string[] fields)
        {
            File.AppendAllText(FilePath(gateway), string.Join("\t", fields) + Environment.NewLine);
        }

        public static List<string[]> Find(string gateway, string kind, Func<string[], bool> match)
        {
            string path = FilePath(gateway);
            if (!File.Exists(path))
            {
                return new List<string[]>();
            }
            return File.ReadAllLines(path).Select(l => l.Split('\t')).Where(f => f[0] == kind && match(f)).ToList();
        }

        public static string[] Payment(string gateway, string merchant, string transactionId, string outTradeNo)
        {
            return Find(gateway, "PAY", f => f[1] == merchant && (string.IsNullOrEmpty(transactionId) ? f[3] == outTradeNo : f[2] == transactionId)).FirstOrDefault();
        }

        public static string[] RefundOf(string gateway, string merchant, string refundId, string outRefundNo)
        {
            return Find(gateway, "REFUND", f => f[1] == merchant && (string.IsNullOrEmpty(refundId) ? f[3] == outRefundNo : f[2] == refundId)).FirstOrDefault();
        }

        /// <summary>
        /// Refunds part of a recorded payment: the refund already made under outRefundNo, a new one,
        /// or null where what is left of the payment does not cover the amount.
        /// </summary>
        public static string[] Refund(string gateway, string[] payment, string outRefundNo, decimal amount)
        {
            List<string[]> refunds = Find(gateway, "REFUND", f => f[4] == payment[2] && f[6] != "REFUNDCLOSE");
            string[] same = refunds.FirstOrDefault(f => f[3] == outRefundNo);
            if (same != null)
            {
                return same;
            }
            if (amount <= 0 || amount > Amount(payment[4]) - refunds.Sum(f => Amount(f[5])))
            {
                return null;
            }
            // Every refund is recorded as SUCCESS at once. WeChat Pay only accepts a refund
            // request and settles it later, so a refund there can show as PROCESSING before it
            // succeeds.
            string[] refund = { "REFUND", payment[1], "50" + DateTime.Now.Ticks, outRefundNo, payment[2], Text(amount), "SUCCESS" };
            Add(gateway, refund);
            return refund;
        }

        /// <summary>
        /// Pays out of the merchant's account: the payout already made under partnerTradeNo, a new one,
        /// or null where the account (payments less refunds and payouts) does not cover amount and fee.
        /// </summary>
        public static string[] Payout(string gateway, string merchant, string partnerTradeNo, decimal amount, decimal fee)
        {
            string[] same = Find(gateway, "PAYOUT", f => f[1] == merchant && f[2] == partnerTradeNo).FirstOrDefault();
            if (same != null)
            {
                return same;
            }
            decimal balance = Find(gateway, "PAY", f => f[1] == merchant).Sum(f => Amount(f[4]))
                - Find(gateway, "REFUND", f => f[1] == merchant && f[6] != "REFUNDCLOSE").Sum(f => Amount(f[5]))
                - Find(gateway, "PAYOUT", f => f[1] == merchant).Sum(f => Amount(f[4]) + Amount(f[5]));
            if (amount <= 0 || amount + fee > balance)
            {
                return null;
            }
            string[] payout = { "PAYOUT", merchant, partnerTradeNo, "10" + DateTime.Now.Ticks, Text(amount), Text(fee) };
            Add(gateway, payout);
            return payout;
        }

        public static decimal Amount(string text)
        {
            return decimal.Parse(text, CultureInfo.InvariantCulture);
        }

        public static string Text(decimal amount)
        {
            return amount.ToString(CultureInfo.InvariantCulture);
        }

        private static string FilePath(string gateway)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, gateway + ".ledger");
        }
    }
}
