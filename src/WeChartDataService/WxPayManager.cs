/*
 * Runs scheduled back-office jobs against an Oracle database. The jobs confirm WeChat Pay and
 * Alipay payments and top-ups, send and confirm refunds, close stale after-sale requests, cancel
 * unpaid orders, release shop earnings, auto-confirm receipt and pay out withdrawals. Housekeeping
 * jobs expire expert questions, purge verification codes, make thumbnails, send queued SMS, and
 * replace keys and password hashes. Each job selects rows by status flags, checks each row,
 * collects SQL statements and runs them as one DBHelper batch, some retried once. Jobs hand rows
 * on through flag values: a refund inserted by wx_orderRefund is sent by wx_orderRefundConfirm and
 * finished by wx_orderRefundQueryConfirm.
 */
using Mydb;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OracleClient;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using ZHWYKJ.Tool;

namespace CalroLix
{
    /// <summary>
    /// Keeps no per-call state besides the ini progress file and the static limits near the end.
    /// Each job reads its input rows from the database when it starts, so one job affects another
    /// only through the columns it writes.
    /// </summary>
    class WxPayManager
    {
        /// <summary>
        /// Progress file in the application folder. The thumbnail jobs write a date into it under
        /// section 'Path', using key names that match the SettingManager properties they take their
        /// start date from, to mark how far the scan got.
        /// </summary>
        private iniFile ini = new iniFile(Application.StartupPath + "\\setting.ini");

        /// <summary>
        /// 微信付款确认
        /// </summary>
        public void wx_orderConfirm()
        {
            // Rechecks WeChat payments whose FLAGCONFIRMAGAIN is '6' by querying each one by its
            // transaction ID. The row moves to '1' only when return_code and result_code are both
            // SUCCESS and, for PAYTYPE 'PAY', the amount and merchant order number also agree.
            // Every other outcome leaves the row at '6', so it is queried again on the next run,
            // and setError stores at most one entry per transaction a day.
            try
            {
                // LIKE '%wx%' matches any FLAGPAYMENT value that contains 'wx'. Rows whose flag
                // contains 'Alipay' are handled by alipay_orderConfirm.
                string sqlStr = string.Format(@"select ID,TRANSACTIONID,TRADENO_TIMESTAMP,FLAGPAYMENT,TRADENO,PAYTYPE  from DS_BILLPAYMENT  where FLAGCONFIRMAGAIN='6' and FLAGPAYMENT like '%wx%'");

                // The rows are read once at the start, so rows changed by other jobs during the
                // loop are not seen until the next call.
                DataTable dt = DBHelper.ExecuteSelectCommand(sqlStr);
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    // Per-row try: an exception for one payment is logged and the loop moves on to
                    // the next row instead of ending the run.
                    try
                    {
                        string transactionId = dt.Rows[i]["TRANSACTIONID"].ToString();
                        string tradeNo = dt.Rows[i]["TRADENO"].ToString();
                        string flagPayment = dt.Rows[i]["FLAGPAYMENT"].ToString();
                        string payType = dt.Rows[i]["PAYTYPE"].ToString();
                        string id = dt.Rows[i]["ID"].ToString();

                        //第三方付款
                        WxPayAPI.WxPayConfig config = new WxPayAPI.WxPayConfig(flagPayment);
                        // Queried by WeChat transaction ID with an empty merchant order number.
                        // The reply arrives as a DataTable whose first row holds the response
                        // fields, and an empty table is treated as a missing order.
                        DataTable dtPayment = WxPayAPI.OrderQuery.Run(transactionId, "");//transaction_id 微信订单号
                        if (dtPayment.Rows.Count > 0)
                        {
                            string return_code = dtPayment.Rows[0]["return_code"].ToString();
                            string result_code = dtPayment.Rows[0]["result_code"].ToString();

                            // return_code reports whether the call itself went through.
                            // result_code is checked only after that and reports the business
                            // result. Each level logs its own message field: return_msg or
                            // err_code_des.
                            if (return_code == "SUCCESS")//成功
                            {
                                if (result_code == "SUCCESS")
                                {
                                    string out_trade_no = dtPayment.Rows[0]["out_trade_no"].ToString();
                                    string total_fee = dtPayment.Rows[0]["total_fee"].ToString();

                                    // Writes the paid amount in fen to the WxPayAPI log for every
                                    // successful query, before any check runs.
                                    WxPayAPI.Log.Error("wx_totalFee", total_fee);
                                    if (payType == "PAY")
                                    {
                                        // For 'PAY' rows the WeChat amount must equal the sum of
                                        // ALLPRICE over every DS_ORDER row sharing this TRADENO,
                                        // so a payment that covers several orders is compared
                                        // against all of them together.
                                        sqlStr = string.Format(@"select sum(ALLPRICE) from DS_ORDER where TRADENO='{0}'", tradeNo);
                                        string allPrice = DBHelper.ExecuteScalar(sqlStr);
                                        // WeChat reports total_fee in fen, so it is divided by 100
                                        // before the decimal comparison. A total_fee of '1990'
                                        // gives 19.90, which equals an ALLPRICE sum of 19.9
                                        // because decimal equality ignores trailing zeros.
                                        if (Convert.ToDecimal(total_fee) / 100 != Convert.ToDecimal(allPrice))
                                        {
                                            setError("DS", "wx_transactionId_" + transactionId, "wx_orderConfirm", "订单金额与微信金额不符", "订单金额:" + allPrice + "---微信金额:" + total_fee);
                                            WriteLog.AddErrorLog("WxPayManager-orderConfirm", transactionId + "业务出错：订单金额:" + allPrice + "---微信金额:" + total_fee);
                                            continue;
                                        }
                                        else if (out_trade_no != id)
                                        {
                                            // The check expects WeChat's out_trade_no to equal
                                            // this payment row's ID, not TRADENO, even though the
                                            // log text prints TRADENO next to it.
                                            setError("DS", "wx_transactionId_" + transactionId, "wx_orderConfirm", "业务出错", "订单商户号:" + tradeNo + "---微信商户号:" + out_trade_no);
                                            WriteLog.AddErrorLog("WxPayManager-orderConfirm", transactionId + "业务出错：订单商户号:" + tradeNo + "---微信商户号:" + out_trade_no);
                                            continue;
                                        }
                                        else
                                        {
                                            // Success moves FLAGCONFIRMAGAIN from '6' to '1' and
                                            // stamps TIMEQUERY. wx_orderRefund accepts only
                                            // payments with FLAGCONFIRMAGAIN '1', so a payment
                                            // left at '6' cannot be refunded automatically.
                                            sqlStr = string.Format(@"update DS_BILLPAYMENT set FLAGCONFIRMAGAIN='1', TIMEQUERY=SYSDATE where TRADENO='{0}' and ID='{1}'", tradeNo, id);
                                            bool res = DBHelper.ExecuteNonQuery(sqlStr);
                                            if (!res)
                                            {
                                                setError("DS", "wx_transactionId_" + transactionId, "wx_orderConfirm", "sql出错", "sql:" + sqlStr);
                                                WriteLog.AddErrorLog("WxPayManager-orderConfirm", transactionId + "sql出错：sql:" + sqlStr);
                                                continue;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Payment types other than 'PAY' skip the amount and
                                        // order-number checks and are confirmed as soon as WeChat
                                        // reports success.
                                        sqlStr = string.Format(@"update DS_BILLPAYMENT set FLAGCONFIRMAGAIN='1', TIMEQUERY=SYSDATE where TRADENO='{0}' and ID='{1}'", tradeNo, id);
                                        bool res = DBHelper.ExecuteNonQuery(sqlStr);
                                        if (!res)
                                        {
                                            setError("DS", "wx_transactionId_" + transactionId, "wx_orderConfirm", "sql出错", "sql:" + sqlStr);
                                            WriteLog.AddErrorLog("WxPayManager-orderConfirm", transactionId + "sql出错：sql:" + sqlStr);
                                            continue;
                                        }
                                    }
                                }
                                else
                                {
                                    // result_code is not SUCCESS: err_code_des carries WeChat's
                                    // business error text, and the row stays at '6'.
                                    string errMsg = dtPayment.Rows[0]["err_code_des"].ToString();
                                    setError("DS", "wx_transactionId_" + transactionId, "wx_orderConfirm", "业务出错", errMsg);
                                    WriteLog.AddErrorLog("WxPayManager-orderConfirm", transactionId + "业务出错：" + errMsg);
                                    continue;
                                }
                            }
                            else
                            {
                                string retMsg = dtPayment.Rows[0]["return_msg"].ToString();
                                setError("DS", "wx_transactionId_" + transactionId, "wx_orderConfirm", "通信未成功", retMsg);
                                WriteLog.AddErrorLog("WxPayManager-orderConfirm", transactionId + "通信未成功：" + retMsg);
                                continue;
                            }
                        }
                        else
                        {
                            // An empty response table is logged as a missing WeChat order, and the
                            // row stays at '6' for the next run.
                            setError("DS", "wx_transactionId_" + transactionId, "wx_orderConfirm", "微信订单不存在", "");
                            WriteLog.AddErrorLog("WxPayManager-orderConfirm", transactionId + "微信订单不存在");
                            continue;
                        }
                    }
                    catch (Exception ex)
                    {
                        WriteLog.AddErrorLog("WxPayManager-orderConfirm", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached only when the initial select fails, because per-row errors are caught
                // inside the loop.
                WriteLog.AddErrorLog("WxPayManager-orderConfirm", ex);
            }
        }

        /// <summary>
        /// 支付宝付款确认
        /// </summary>
        public void alipay_orderConfirm()
        {
            // Alipay counterpart of wx_orderConfirm for FLAGPAYMENT values containing 'Alipay'. It
            // uses the same selection flag, the same checks and the same '6' to '1' transition,
            // but the gateway answers with JSON and reports amounts in yuan.
            try
            {
                string sqlStr = string.Format(@"select ID,TRANSACTIONID,TRADENO_TIMESTAMP,FLAGPAYMENT,TRADENO,PAYTYPE from DS_BILLPAYMENT where FLAGCONFIRMAGAIN='6' and FLAGPAYMENT like '%Alipay%'");

                DataTable dt = DBHelper.ExecuteSelectCommand(sqlStr);
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    try
                    {
                        string transactionId = dt.Rows[i]["TRANSACTIONID"].ToString();
                        string tradeNo = dt.Rows[i]["TRADENO"].ToString();
                        string flagPayment = dt.Rows[i]["FLAGPAYMENT"].ToString();
                        string payType = dt.Rows[i]["PAYTYPE"].ToString();
                        string id = dt.Rows[i]["ID"].ToString();

                        //第三方付款
                        AlipayAPI.AlipayConfig config = new AlipayAPI.AlipayConfig(flagPayment);
                        // OrderQuery returns raw JSON text with the payload under
                        // alipay_trade_query_response. If that key is missing, joQuery becomes
                        // null and the next indexer throws, which the per-row catch logs.
                        string resJson = AlipayAPI.AlipayApi.OrderQuery(transactionId, "");
                        Newtonsoft.Json.Linq.JObject jo = (Newtonsoft.Json.Linq.JObject)Newtonsoft.Json.JsonConvert.DeserializeObject(resJson);
                        Newtonsoft.Json.Linq.JObject joQuery = (Newtonsoft.Json.Linq.JObject)jo["alipay_trade_query_response"];

                        string code = joQuery["code"].ToString();
                        // Alipay signals success with code '10000'. Any other code leaves the row
                        // at '6' and is logged with msg, sub_code and sub_msg.
                        if (code == "10000")//成功
                        {
                            string out_trade_no = joQuery["out_trade_no"].ToString();
                            string total_fee = joQuery["total_amount"].ToString();

                            if (payType == "PAY")
                            {
                                sqlStr = string.Format(@"select sum(ALLPRICE) from DS_ORDER where TRADENO='{0}'", tradeNo);
                                string allPrice = DBHelper.ExecuteScalar(sqlStr);
                                // total_amount is compared without scaling because Alipay reports
                                // yuan. For example '19.90' equals an ALLPRICE sum of 19.9.
                                if (Convert.ToDecimal(total_fee) != Convert.ToDecimal(allPrice))
                                {
                                    // These entries reuse the 'wx_transactionId_' prefix but pass
                                    // 'alipay_orderConfirm' as the method, which setError also
                                    // keys on, so they are counted separately from wx_orderConfirm
                                    // entries.
                                    setError("DS", "wx_transactionId_" + transactionId, "alipay_orderConfirm", "订单金额与微信金额不符", "订单金额:" + allPrice + "---微信金额:" + total_fee);
                                    WriteLog.AddErrorLog("WxPayManager-alipay_orderConfirm", transactionId + "业务出错：订单金额:" + allPrice + "---微信金额:" + total_fee);
                                    continue;
                                }
                                else if (out_trade_no != id)
                                {
                                    setError("DS", "wx_transactionId_" + transactionId, "alipay_orderConfirm", "业务出错", "订单商户号:" + tradeNo + "---微信商户号:" + out_trade_no);
                                    WriteLog.AddErrorLog("WxPayManager-alipay_orderConfirm", transactionId + "业务出错：订单商户号:" + tradeNo + "---微信商户号:" + out_trade_no);
                                    continue;
                                }
                                else
                                {
                                    // Same confirmation update as the WeChat job. Both jobs feed
                                    // the FLAGCONFIRMAGAIN '1' requirement that wx_orderRefund
                                    // checks.
                                    sqlStr = string.Format(@"update DS_BILLPAYMENT set FLAGCONFIRMAGAIN='1', TIMEQUERY=SYSDATE where TRADENO='{0}' and ID='{1}'", tradeNo, id);
                                    bool res = DBHelper.ExecuteNonQuery(sqlStr);
                                    if (!res)
                                    {
                                        setError("DS", "wx_transactionId_" + transactionId, "alipay_orderConfirm", "sql出错", "sql:" + sqlStr);
                                        WriteLog.AddErrorLog("WxPayManager-alipay_orderConfirm", transactionId + "sql出错：sql:" + sqlStr);
                                        continue;
                                    }
                                }
                            }
                            else
                            {
                                // Non-'PAY' types are confirmed on code '10000' alone.
                                sqlStr = string.Format(@"update DS_BILLPAYMENT set FLAGCONFIRMAGAIN='1', TIMEQUERY=SYSDATE where TRADENO='{0}' and ID='{1}'", tradeNo, id);
                                bool res = DBHelper.ExecuteNonQuery(sqlStr);
                                if (!res)
                                {
                                    setError("DS", "wx_transactionId_" + transactionId, "wx_orderConfirm", "sql出错", "sql:" + sqlStr);
                                    WriteLog.AddErrorLog("WxPayManager-orderConfirm", transactionId + "sql出错：sql:" + sqlStr);
                                    continue;
                                }
                            }
                        }
                        else
                        {
                            // On a failure code Alipay returns msg, sub_code and sub_msg. If a sub
                            // field is absent, the JObject indexer yields null and ToString
                            // throws, so the per-row catch writes only to WriteLog and adds no
                            // ALL_ERRORLOG entry.
                            string msg = joQuery["msg"].ToString();
                            string subCode = joQuery["sub_code"].ToString();
                            string subMsg = joQuery["sub_msg"].ToString();
                            setError("DS", "wx_transactionId_" + transactionId, "alipay_orderConfirm", msg, subCode + ":" + subMsg);
                            WriteLog.AddErrorLog("WxPayManager-alipay_orderConfirm", transactionId + "：" + msg + subCode + subMsg);
                            continue;
                        }
                    }
                    catch (Exception ex)
                    {
                        WriteLog.AddErrorLog("WxPayManager-alipay_orderConfirm", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog.AddErrorLog("WxPayManager-alipay_orderConfirm", ex);
            }
        }


        /// <summary>
        /// 微信退款确认
        /// </summary>
        public void wx_orderRefundConfirm()
        {
            // Sends pending refunds to the gateway. It takes DS_BILLREFUND rows with no REFUNDID
            // and FLAGCONFIRM '0' or '2' and rechecks each against its order line and payment. It
            // then calls WeChat or Alipay, or credits the user balance for 'Remainer'. In one
            // batch it writes a ledger row, adjusts platform, shop or user balances, and marks the
            // refund FLAGCONFIRM '6' with the returned REFUNDID. orderListId is declared outside
            // the try so the outer catch can name the last row reached.
            string orderListId = string.Empty;
            try
            {
                // REFUNDID is null excludes rows that the final update below has already given a
                // refund number.
                string sqlStr = string.Format(@"select ID,TRANSACTIONID,TOTALFEE,REFUNDFEE,TRADENO_REFUND,FLAGPAYMENT,ORDERLIST_ID,TRADENO,USER_ID,SHOP_ID,ORDER_ID from DS_BILLREFUND where REFUNDID is null and (FLAGCONFIRM='0' or FLAGCONFIRM='2')");

                DataTable dt = DBHelper.ExecuteSelectCommand(sqlStr);
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    try
                    {
                        string transactionId = dt.Rows[i]["TRANSACTIONID"].ToString();//微信订单号
                        string tradeno = dt.Rows[i]["TRADENO"].ToString();//付款商户号
                        string tradenoRefund = dt.Rows[i]["TRADENO_REFUND"].ToString();//退款商户号
                        string totalFee = dt.Rows[i]["TOTALFEE"].ToString();
                        string refundFee = dt.Rows[i]["REFUNDFEE"].ToString();
                        string flagPayment = dt.Rows[i]["FLAGPAYMENT"].ToString();
                        string id = dt.Rows[i]["ID"].ToString();//退款表id
                        // The order-line ID is read from TRADENO_REFUND. wx_orderRefund fills both
                        // TRADENO_REFUND and ORDERLIST_ID with the same order-line ID when it
                        // creates the row.
                        orderListId = dt.Rows[i]["TRADENO_REFUND"].ToString();
                        string user_id = dt.Rows[i]["USER_ID"].ToString();
                        string shop_id = dt.Rows[i]["SHOP_ID"].ToString();
                        string order_id = dt.Rows[i]["ORDER_ID"].ToString();
                        List<string> lstSqlAll = new List<string>();

                        sqlStr = string.Format(@"select DS_ORDERLIST.SHANGPIN_NAME,DS_ORDER.USER_ID,DS_ORDER.SHOP_ID,DS_ORDER.REFUNDFEEUNDER,FLAGSTATE,DS_ORDERLIST.ORDER_ID,FLAGPAYMENT,TRADENO,ALLPRICE,TRANSPORTPRICE,SHANGPIN_PRICE,SHANGPIN_NUM,DS_ORDER.REFUNDFEE,DS_ORDER.FLAGORDER,DS_ORDER.FLAGCONFIRM from DS_ORDER,DS_ORDERLIST where DS_ORDER.ID=DS_ORDERLIST.ORDER_ID and DS_ORDERLIST.ID='{0}' and DS_ORDERLIST.SHOP_ID='{1}'", orderListId, shop_id);
                        DataTable dtBillrefundS = DBHelper.ExecuteSelectCommand(sqlStr);
                        // The join must return this shop's order line. When nothing matches,
                        // Rows[0] throws and the per-row catch records a refund failure.
                        string allRefundFeeS = dtBillrefundS.Rows[0]["REFUNDFEE"].ToString();
                        string allPriceS = dtBillrefundS.Rows[0]["ALLPRICE"].ToString();
                        string shangpinPriceS = dtBillrefundS.Rows[0]["SHANGPIN_PRICE"].ToString();
                        string shangpinNumS = dtBillrefundS.Rows[0]["SHANGPIN_NUM"].ToString();
                        string transportpriceS = dtBillrefundS.Rows[0]["TRANSPORTPRICE"].ToString();
                        string refundFeeUnderS = dtBillrefundS.Rows[0]["REFUNDFEEUNDER"].ToString();
                        string flagStateS = dtBillrefundS.Rows[0]["FLAGSTATE"].ToString();
                        string spName = "退款" + dtBillrefundS.Rows[0]["SHANGPIN_NAME"].ToString();
                        // Two ceilings apply. The order's REFUNDFEE plus REFUNDFEEUNDER may not
                        // exceed ALLPRICE, and this refund may not exceed the line value plus
                        // shipping. Example: SHANGPIN_PRICE 10, SHANGPIN_NUM 3 and TRANSPORTPRICE
                        // 5 give a cap of 35, so a REFUNDFEE of 36 is rejected.
                        if (Convert.ToDecimal(allRefundFeeS) + Convert.ToDecimal(refundFeeUnderS) > Convert.ToDecimal(allPriceS) || Convert.ToDecimal(refundFee) > Convert.ToDecimal(shangpinPriceS) * Convert.ToInt32(shangpinNumS) + Convert.ToDecimal(transportpriceS))
                        {
                            setError("DS", "ORDERLIST_ID_" + orderListId, "wx_orderRefundConfirm", "退款金额不能超过订单金额", "orderListId" + orderListId + "-----userId：" + user_id + "-----shopId：" + shop_id);
                            WriteLog.AddErrorLog("wx_orderRefundConfirm", "退款金额不能超过订单金额----orderListId:" + orderListId + "-----userId:" + user_id + "-----shopId:" + shop_id + "----------refundFee:" + refundFee + "-----allPrice:" + allPriceS);
                            continue;
                        }

                        // Only order lines in FLAGSTATE '0' or '1' can be refunded here. Any other
                        // state is logged and skipped, and the refund row stays pending for the
                        // next run.
                        if (flagStateS == "0")
                        {
                            sqlStr = string.Format(@"select * from (select SHOP_USERID from DS_ORDERREFUND where FLAGORDERREFUND='3' order by ID desc) where rownum=1");
                        }
                        else if (flagStateS == "1")
                        {
                            sqlStr = string.Format(@"select * from (select SHOP_USERID from DS_ORDERREFUND where FLAGORDERREFUND='8' order by ID desc) where rownum=1");
                        }
                        else
                        {
                            setError("DS", "ORDERLIST_ID_" + orderListId, "wx_orderRefundConfirm", "该商品不能退款", "orderListId" + orderListId + "-----userId：" + user_id + "-----shopId：" + shop_id);
                            WriteLog.AddErrorLog("wx_orderRefundConfirm", "该商品不能退款----orderListId:" + orderListId + "-----userId:" + user_id + "-----shopId:" + shop_id + "----------refundFee:" + refundFee + "-----allPrice:" + allPriceS);
                            continue;
                        }
                        string manager_id = DBHelper.ExecuteScalar(sqlStr);
                        if (string.IsNullOrEmpty(manager_id))
                        {
                            manager_id = "";
                        }

                        // The refund must match a payment row on both TRADENO and TRANSACTIONID.
                        // The check only requires that such a row exists.
                        sqlStr = string.Format(@"select ID,TRANSACTIONID,TOTALFEE,REFUNDFEE from DS_BILLPAYMENT where TRADENO='{0}' and TRANSACTIONID='{1}'", tradeno, transactionId);
                        DataTable dtBillpayment = DBHelper.ExecuteSelectCommand(sqlStr);
                        if (dtBillpayment.Rows.Count <= 0)
                        {
                            setError("DS", "ORDERLIST_ID_" + orderListId, "wx_orderRefundConfirm", "订单标志错误", "");
                            WriteLog.AddErrorLog("wx_orderRefundConfirm", "在付款表中没有该付款记录------transactionId:" + transactionId + "-----tradeno:" + tradeno);
                            continue;
                        }

                        // Per-refund ceiling: the amount may not exceed TOTALFEE on the refund
                        // row.
                        if (Convert.ToDecimal(refundFee) > Convert.ToDecimal(totalFee))
                        {
                            setError("DS", "ORDERLIST_ID_" + orderListId, "wx_orderRefundConfirm", "微信订单中退款金额超限", "");
                            WriteLog.AddErrorLog("wx_orderRefundConfirm", "微信订单中退款金额超限----transactionId:" + transactionId + "-----tradeno:" + tradeno);
                            continue;
                        }

                        string refundId = string.Empty;
                        string refundTransactionId = string.Empty;

                        // 'wx' is tested before 'Alipay' and 'Remainer', so a flag containing more
                        // than one of these substrings takes the first matching branch.
                        if (flagPayment.Contains("wx"))
                        {
                            // WeChat takes amounts as integer fen. The yuan value is multiplied by
                            // 100 and the cast truncates, so '12.34' becomes 1234 and '12.345'
                            // also becomes 1234.
                            int totalAllPriceI = (int)(Convert.ToDecimal(totalFee) * 100);
                            int refundFeeI = (int)(Convert.ToDecimal(refundFee) * 100);

                            string totalAllPrice = totalAllPriceI.ToString();
                            string refundFeeStr = refundFeeI.ToString();

                            WxPayAPI.WxPayConfig config = new WxPayAPI.WxPayConfig(flagPayment);

                            // Passes the refund row ID together with the fen amounts. A reply with
                            // no rows reaches the else below and leaves the refund pending without
                            // an error entry.
                            DataTable refund = WxPayAPI.Refund.Run(transactionId, "", id, totalAllPrice, refundFeeStr);//transaction_id 微信订单号
                            if (refund.Rows.Count > 0)
                            {
                                if (refund.Rows[0]["return_code"].ToString() != "SUCCESS")
                                {
                                    setError("DS", "ORDERLIST_ID_" + orderListId, "wx_orderRefundConfirm", "退款失败", "退款失败原因：" + refund.Rows[0]["return_msg"].ToString());
                                    WriteLog.AddErrorLog("wx_orderRefundConfirm", "退款时报错：orderListId:" + orderListId + "--------" + refund.Rows[0]["return_msg"].ToString());
                                    continue;
                                }
                                if (refund.Rows[0]["result_code"].ToString() != "SUCCESS")
                                {
                                    string err_code_des = refund.Rows[0]["err_code_des"].ToString();
                                    setError("DS", "ORDERLIST_ID_" + orderListId, "wx_orderRefundConfirm", "退款失败", "退款失败原因：" + err_code_des);
                                    WriteLog.AddErrorLog("wx_orderRefundConfirm", "退款时报错：orderListId:" + orderListId + "------" + err_code_des);
                                    continue;
                                }

                                // refund_id and transaction_id must both be present. If either is
                                // empty, the row is skipped without logging and is selected again
                                // on the next run.
                                refundId = refund.Rows[0]["refund_id"].ToString();//退款记录，退款编号
                                refundTransactionId = refund.Rows[0]["transaction_id"].ToString();//退款客户方微信-微信支付订单号
                                if (string.IsNullOrEmpty(refundId) || string.IsNullOrEmpty(refundTransactionId))
                                {
                                    continue;
                                }

                                // Ledger row for a gateway refund. It reads the user's REMAINER
                                // (left unchanged), the shop's EARNING and the platform account's
                                // TOTAL_FEE, and stores each before and after subtracting the
                                // refund {0}. The new ID is max(ID)+1 over DS_WARTER_PAY. The
                                // cross join with D plus GROUP BY collapse to one row per matching
                                // user, branch and account, so an empty DS_WARTER_PAY produces no
                                // row at all.
                                sqlStr = @"insert into DS_WARTER_PAY (REMAINER_BEFORE,REMAINER,EARNING_SHOP_BEFORE,EARNING_SHOP,EARNING_BEFORE,EARNING,ID,PAY_NAME,USER_ID,SHOP_ID,FEE,ORDER_ID,REFUND_ID,FLAG_PAYMENT,PAY_TYPE,BEIZHU,TIME_WRITE) select A.REMAINER,A.REMAINER,B.EARNING,B.EARNING-{0},C.TOTAL_FEE,C.TOTAL_FEE-{0},max(cast(D.ID as decimal))+1,'{1}','{2}','{3}','{4}','{5}','{6}','{7}','{8}','{9}',SYSDATE from DS_USER A,BRANCH B,DS_PLATFORM_ACCOUNT C,DS_WARTER_PAY D where A.ID={10} and B.BRANCH_ID={11} and C.FLAG_PAYMENT='{12}' group by A.REMAINER,B.EARNING,C.TOTAL_FEE";
                                // {0} and {4} are both the refund amount, {6} puts the refund row
                                // ID into REFUND_ID, {8} writes '2' into PAY_TYPE, and {10} to
                                // {12} repeat user, shop and payment flag for the WHERE clause.
                                sqlStr = string.Format(sqlStr, refundFee, spName, user_id, shop_id, refundFee, order_id, id, flagPayment, "2", "用户退款", user_id, shop_id, flagPayment);
                                lstSqlAll.Add(sqlStr);

                                // The platform account for this payment flag is lowered after the
                                // ledger row is queued. When the batch runs in list order, the
                                // ledger therefore reads TOTAL_FEE before the change.
                                sqlStr = string.Format(@"update DS_PLATFORM_ACCOUNT set TOTAL_FEE=TOTAL_FEE-{1},TIME_UPDATE=SYSDATE where FLAG_PAYMENT='{0}' ", flagPayment, refundFee);
                                lstSqlAll.Add(sqlStr);
                            }
                            else
                            {
                                continue;
                            }
                        }
                        else if (flagPayment.Contains("Alipay"))
                        {
                            // Alipay takes the refund amount in yuan as stored, with no scaling.
                            AlipayAPI.AlipayConfig config = new AlipayAPI.AlipayConfig(flagPayment);
                            string resJSON = AlipayAPI.AlipayApi.OrderRefund(transactionId, "", id, refundFee);
                            Newtonsoft.Json.Linq.JObject jo = (Newtonsoft.Json.Linq.JObject)Newtonsoft.Json.JsonConvert.DeserializeObject(resJSON);
                            Newtonsoft.Json.Linq.JObject joRefund = (Newtonsoft.Json.Linq.JObject)jo["alipay_trade_refund_response"];

                            string code = joRefund["code"].ToString();
                            // Any code other than '10000' rejects the refund. The row stays
                            // pending and is sent again on the next run.
                            if (code != "10000")
                            {
                                string msg = joRefund["msg"].ToString();
                                string subCode = joRefund["sub_code"].ToString();
                                string subMsg = joRefund["sub_msg"].ToString();
                                setError("DS", "ORDERLIST_ID_" + orderListId, "wx_orderRefundConfirm", "退款失败", "退款失败原因：" + msg + "-" + subCode + "-" + subMsg);
                                WriteLog.AddErrorLog("wx_orderRefundConfirm", "退款时报错：orderListId:" + orderListId + "------" + msg + "-" + subCode + "-" + subMsg);
                                continue;
                            }

                            // Alipay's refund reply has no separate refund number here, so
                            // trade_no fills both refundId and refundTransactionId.
                            refundId = joRefund["trade_no"].ToString();//支付宝交易号
                            refundTransactionId = joRefund["trade_no"].ToString();

                            if (string.IsNullOrEmpty(refundId) || string.IsNullOrEmpty(refundTransactionId))
                            {
                                continue;
                            }

                            sqlStr = @"insert into DS_WARTER_PAY (REMAINER_BEFORE,REMAINER,EARNING_SHOP_BEFORE,EARNING_SHOP,EARNING_BEFORE,EARNING,ID,PAY_NAME,USER_ID,SHOP_ID,FEE,ORDER_ID,REFUND_ID,FLAG_PAYMENT,PAY_TYPE,BEIZHU,TIME_WRITE) select A.REMAINER,A.REMAINER,B.EARNING,B.EARNING-{0},C.TOTAL_FEE,C.TOTAL_FEE-{0},max(cast(D.ID as decimal))+1,'{1}','{2}','{3}','{4}','{5}','{6}','{7}','{8}','{9}',SYSDATE from DS_USER A,BRANCH B,DS_PLATFORM_ACCOUNT C,DS_WARTER_PAY D where A.ID={10} and B.BRANCH_ID={11} and C.FLAG_PAYMENT='{12}' group by A.REMAINER,B.EARNING,C.TOTAL_FEE";
                            sqlStr = string.Format(sqlStr, refundFee, spName, user_id, shop_id, refundFee, order_id, id, flagPayment, "2", "用户退款", user_id, shop_id, flagPayment);
                            lstSqlAll.Add(sqlStr);

                            sqlStr = string.Format(@"update DS_PLATFORM_ACCOUNT set TOTAL_FEE=TOTAL_FEE-{1},TIME_UPDATE=SYSDATE where FLAG_PAYMENT='{0}' ", flagPayment, refundFee);
                            lstSqlAll.Add(sqlStr);
                        }
                        else if (flagPayment.Contains("Remainer"))
                        {
                            // A balance refund needs no gateway call. The ledger row records the
                            // user's REMAINER rising by the fee and the shop's EARNING falling by
                            // it, with no platform account columns.
                            sqlStr = @"insert into DS_WARTER_PAY (REMAINER_BEFORE,REMAINER,EARNING_SHOP_BEFORE,EARNING_SHOP,ID,PAY_NAME,USER_ID,SHOP_ID,FEE,ORDER_ID,REFUND_ID,FLAG_PAYMENT,PAY_TYPE,BEIZHU,TIME_WRITE) select A.REMAINER,A.REMAINER+{0},B.EARNING,B.EARNING-{0},max(cast(D.ID as decimal))+1,'{1}','{2}','{3}','{4}','{5}','{6}','{7}','{8}','{9}',SYSDATE from DS_USER A,BRANCH B,DS_WARTER_PAY D  where A.ID={10} and B.BRANCH_ID={11}  group by A.REMAINER,B.EARNING";
                            sqlStr = string.Format(sqlStr, refundFee, spName, user_id, shop_id, refundFee, order_id, id, flagPayment, "2", "用户退款", user_id, shop_id);
                            lstSqlAll.Add(sqlStr);

                            // refundId stays empty in this branch, so the DS_BILLREFUND update
                            // below writes an empty REFUNDID, which Oracle stores as null.
                            // wx_orderRefundQueryConfirm then finds the row by FLAGCONFIRM '6'
                            // alone.
                            sqlStr = string.Format(@"update DS_USER set REMAINER=REMAINER+{1} where ID={0} ", user_id, refundFee);
                            lstSqlAll.Add(sqlStr);
                        }
                        else
                        {
                            // An unknown payment flag is rejected before any balance statement is
                            // queued.
                            setError("DS", "ORDERLIST_ID_" + orderListId, "wx_orderRefundConfirm", "退款失败", "退款失败原因-类型出错：flagPayment：" + flagPayment);
                            WriteLog.AddErrorLog("WxPayManager-orderConfirm", "退款失败原因-类型出错：flagPayment：" + flagPayment);
                            continue;
                        }

                        // FLAGCONFIRM '6' hands the row to wx_orderRefundQueryConfirm and takes it
                        // out of this job's '0'/'2' selection. REFUNDID records the gateway's
                        // refund number.
                        sqlStr = string.Format(@"update DS_BILLREFUND set REFUNDID='{3}',FLAGCONFIRM='{4}',TIMECHECK=SYSDATE where TRANSACTIONID='{0}' and TRADENO='{1}' and ID='{2}' ",
                            transactionId, tradeno, id, refundId, "6");
                        lstSqlAll.Add(sqlStr);

                        // Every payment type lowers BRANCH.EARNING by the refund amount here. The
                        // ledger's EARNING_SHOP column only records the value this update is
                        // expected to produce.
                        sqlStr = string.Format(@"update BRANCH set EARNING=EARNING-'{1}' where BRANCH_ID='{0}'", shop_id, Convert.ToDecimal(refundFee));
                        lstSqlAll.Add(sqlStr);

                        // The batch runs once and, if it reports nothing done, runs once more
                        // unchanged. A second failure is logged as 'refund succeeded, SQL failed'
                        // with every statement joined by ';'.
                        int resNum = DBHelper.ExecuteNonQueryNum(lstSqlAll);
                        if (resNum <= 0)
                        {
                            resNum = DBHelper.ExecuteNonQueryNum(lstSqlAll);
                            if (resNum <= 0)
                            {
                                string sqlAllInfo = string.Join(";", lstSqlAll);
                                setError("DS", "ORDERLIST_ID_" + orderListId, "wx_orderRefundConfirm", "退款成功，sql运行失败", sqlAllInfo);
                                WriteLog.AddErrorLog("wx_orderRefundConfirm", "退款成功，sql运行失败，请及时处理：" + sqlAllInfo);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Per-row failures, including a missing order line, are recorded against
                        // the last orderListId read.
                        setError("DS", "ORDERLIST_ID_" + orderListId, "wx_orderRefundConfirm", "退款失败", "退款失败原因：" + ex.ToString());
                        WriteLog.AddErrorLog("WxPayManager-orderConfirm", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                setError("DS", "ORDERLIST_ID_" + orderListId, "wx_orderRefundConfirm", "退款失败", "退款失败原因：" + ex.ToString());
                WriteLog.AddErrorLog("WxPayManager-orderConfirm", ex);
            }
        }

        /// <summary>
        /// 退款查询确认
        /// </summary>
        public void wx_orderRefundQueryConfirm()
        {
            // Finalises refunds that wx_orderRefundConfirm marked FLAGCONFIRM '6'. Where a gateway
            // was used, it asks for the refund status and then repeats the amount checks. One
            // batch records the refund on the order, the payment, the refund row (FLAGCONFIRM
            // '1'), a new DS_ORDERREFUND history row and the order line. Rows still processing, or
            // failing a check, stay at '6' and are retried on the next run.
            string orderListId = string.Empty;
            try
            {
                string sqlStr = string.Format(@"select ID,TRANSACTIONID,REFUNDID,TOTALFEE,REFUNDFEE,TRADENO_REFUND,FLAGPAYMENT,ORDERLIST_ID,TRADENO,USER_ID,SHOP_ID,ORDER_ID from DS_BILLREFUND where FLAGCONFIRM='6'");

                DataTable dt = DBHelper.ExecuteSelectCommand(sqlStr);
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    try
                    {
                        string transactionId = dt.Rows[i]["TRANSACTIONID"].ToString();//第三方订单号
                        string tradeno = dt.Rows[i]["TRADENO"].ToString();//付款商户号
                        string id = dt.Rows[i]["ID"].ToString();//退款表id
                        string totalFee = dt.Rows[i]["TOTALFEE"].ToString();
                        string refundFee = dt.Rows[i]["REFUNDFEE"].ToString();
                        string flagPayment = dt.Rows[i]["FLAGPAYMENT"].ToString();
                        string pId = dt.Rows[i]["ID"].ToString();
                        // Unlike wx_orderRefundConfirm this reads ORDERLIST_ID. Rows created by
                        // wx_orderRefund hold the same value in both columns.
                        orderListId = dt.Rows[i]["ORDERLIST_ID"].ToString();
                        string user_id = dt.Rows[i]["USER_ID"].ToString();
                        string shop_id = dt.Rows[i]["SHOP_ID"].ToString();
                        string order_id = dt.Rows[i]["ORDER_ID"].ToString();

                        // flagType becomes the FLAGORDERREFUND of the history row inserted below,
                        // and flagOrder becomes the new FLAGSTATE of the order line. Both are
                        // chosen from the line's current FLAGSTATE.
                        string flagType = "16";
                        string flagOrder = "";
                        List<string> lstSqlRefund = new List<string>();

                        sqlStr = string.Format(@"select DS_ORDER.USER_ID,DS_ORDER.SHOP_ID,DS_ORDER.REFUNDFEEUNDER,FLAGSTATE,DS_ORDERLIST.ORDER_ID,FLAGPAYMENT,TRADENO,ALLPRICE,TRANSPORTPRICE,SHANGPIN_PRICE,SHANGPIN_NUM,DS_ORDER.REFUNDFEE,DS_ORDER.FLAGORDER,DS_ORDER.FLAGCONFIRM from DS_ORDER,DS_ORDERLIST where DS_ORDER.ID=DS_ORDERLIST.ORDER_ID and DS_ORDERLIST.ID='{0}' and DS_ORDERLIST.SHOP_ID='{1}'", orderListId, shop_id);
                        DataTable dtBillrefundS = DBHelper.ExecuteSelectCommand(sqlStr);
                        string allRefundFeeS = dtBillrefundS.Rows[0]["REFUNDFEE"].ToString();
                        string allPriceS = dtBillrefundS.Rows[0]["ALLPRICE"].ToString();
                        string shangpinPriceS = dtBillrefundS.Rows[0]["SHANGPIN_PRICE"].ToString();
                        string shangpinNumS = dtBillrefundS.Rows[0]["SHANGPIN_NUM"].ToString();
                        string transportpriceS = dtBillrefundS.Rows[0]["TRANSPORTPRICE"].ToString();
                        string refundFeeUnderS = dtBillrefundS.Rows[0]["REFUNDFEEUNDER"].ToString();
                        string flagStateS = dtBillrefundS.Rows[0]["FLAGSTATE"].ToString();

                        // FLAGSTATE '0' gives '16' and '6', and '1' gives '17' and '7'. Any other
                        // state stops here and the row stays at '6'.
                        if (flagStateS == "0")
                        {
                            flagType = "16";
                            flagOrder = "6";
                            sqlStr = string.Format(@"select * from (select SHOP_USERID from DS_ORDERREFUND where FLAGORDERREFUND='3' order by ID desc) where rownum=1");
                        }
                        else if (flagStateS == "1")
                        {
                            flagType = "17";
                            flagOrder = "7";
                            sqlStr = string.Format(@"select * from (select SHOP_USERID from DS_ORDERREFUND where FLAGORDERREFUND='8' order by ID desc) where rownum=1");
                        }
                        else
                        {
                            setError("DS", "ORDERLIST_ID_" + orderListId, "wx_orderRefundConfirm", "该商品不能退款", "orderListId" + orderListId + "-----userId：" + user_id + "-----shopId：" + shop_id);
                            WriteLog.AddErrorLog("wx_orderRefundConfirm", "该商品不能退款----orderListId:" + orderListId + "-----userId:" + user_id + "-----shopId:" + shop_id + "----------refundFee:" + refundFee + "-----allPrice:" + allPriceS);
                            continue;
                        }
                        string manager_id = DBHelper.ExecuteScalar(sqlStr);
                        if (string.IsNullOrEmpty(manager_id))
                        {
                            manager_id = "";
                        }

                        sqlStr = string.Format(@"select ID,TRANSACTIONID,TOTALFEE,REFUNDFEE from DS_BILLPAYMENT where TRADENO='{0}' and TRANSACTIONID='{1}'", tradeno, transactionId);
                        DataTable dtBillpayment = DBHelper.ExecuteSelectCommand(sqlStr);
                        if (dtBillpayment.Rows.Count <= 0)
                        {
                            setError("DS", "ORDERLIST_ID_" + orderListId, "wx_orderRefundConfirm", "订单标志错误", "");
                            WriteLog.AddErrorLog("wx_orderRefundConfirm", "在付款表中没有该付款记录------transactionId:" + transactionId + "-----tradeno:" + tradeno);
                            continue;
                        }

                        // rId is the payment row updated at the end. refundFreeBF is how much of
                        // that payment had been refunded before this refund.
                        string rId = dtBillpayment.Rows[0]["ID"].ToString();
                        string refundFreeBF = dtBillpayment.Rows[0]["REFUNDFEE"].ToString();

                        if (Convert.ToDecimal(refundFee) > Convert.ToDecimal(totalFee))
                        {
                            setError("DS", "ORDERLIST_ID_" + orderListId, "wx_orderRefundConfirm", "微信订单中退款金额超限", "");
                            WriteLog.AddErrorLog("wx_orderRefundConfirm", "微信订单中退款金额超限----transactionId:" + transactionId + "-----tradeno:" + tradeno);
                            continue;
                        }

                        //2为部分退款标志，1为完全退款标志
                        string flagRefundConfirmLast = "2";
                        // Full or partial refund of the payment: if this refund plus earlier
                        // refunds equals TOTALFEE the flag is '1', otherwise '2'. Example: with
                        // TOTALFEE 50 and 20 already refunded, a refund of 30 gives '1' and a
                        // refund of 10 gives '2'.
                        if ((Convert.ToDecimal(refundFee) + Convert.ToDecimal(refundFreeBF)) == (Convert.ToDecimal(totalFee)))
                        {
                            flagRefundConfirmLast = "1";
                        }

                        string refundId = string.Empty;
                        string refundTransactionId = string.Empty;

                        // Only 'wx' and 'Alipay' flags get a status query. Any other flag, such as
                        // a 'Remainer' balance refund, goes straight to the checks and bookkeeping
                        // below.
                        if (flagPayment.Contains("wx"))
                        {
                            // The WeChat query needs the refund number that wx_orderRefundConfirm
                            // stored, so it is read from the REFUNDID column of the selected row.
                            string refundIdOne = dt.Rows[i]["REFUNDID"].ToString();

                            WxPayAPI.WxPayConfig config = new WxPayAPI.WxPayConfig(flagPayment);

                            // An empty reply leaves the row at '6' without logging, so it is
                            // queried again on the next run.
                            DataTable refund = WxPayAPI.RefundQuery.Run(refundIdOne, id, transactionId, tradeno);
                            if (refund.Rows.Count <= 0)
                            {
                                continue;
                            }

                            if (refund.Rows[0]["return_code"].ToString() != "SUCCESS")
                            {
                                setError("DS", "ORDERLIST_ID_" + orderListId, "wx_orderRefundConfirm", "退款失败", "退款失败原因：" + refund.Rows[0]["return_msg"].ToString());
                                WriteLog.AddErrorLog("wx_orderRefundConfirm", "退款时报错：orderListId:" + orderListId + "--------" + refund.Rows[0]["return_msg"].ToString());
                                continue;
                            }
                            if (refund.Rows[0]["result_code"].ToString() != "SUCCESS")
                            {
                                string err_code_des = refund.Rows[0]["err_code_des"].ToString();
                                setError("DS", "ORDERLIST_ID_" + orderListId, "wx_orderRefundConfirm", "退款失败", "退款失败原因：" + err_code_des);
                                WriteLog.AddErrorLog("wx_orderRefundConfirm", "退款时报错：orderListId:" + orderListId + "------" + err_code_des);
                                continue;
                            }

                            // Fields ending in _0 belong to the first refund entry in the reply;
                            // only that entry is examined.
                            refundId = refund.Rows[0]["refund_id_0"].ToString();//退款编号--微信方
                            refundTransactionId = refund.Rows[0]["transaction_id"].ToString();//退款客户方微信-微信支付订单号-微信方
                            if (string.IsNullOrEmpty(refundId) || string.IsNullOrEmpty(refundTransactionId))
                            {
                                // An empty refund number or transaction ID in the query reply is
                                // reported, and the row stays at '6'.
                                setError("DS", "ORDERLIST_ID_" + orderListId, "wx_orderRefundConfirm", "退款查询失败", "退款查询失败：查询结果为空");
                                WriteLog.AddErrorLog("wx_orderRefundConfirm", "退款查询时报错，退款关闭：orderListId:" + orderListId);
                                continue;
                            }
                            string refund_fee = refund.Rows[0]["refund_fee_0"].ToString();
                            string refund_status = refund.Rows[0]["refund_status_0"].ToString();
                            // Only REFUNDCLOSE, PROCESSING and CHANGE are tested. REFUNDCLOSE and
                            // CHANGE are logged as failures, PROCESSING is skipped quietly, and
                            // every other status falls through to the bookkeeping below. All three
                            // tested statuses leave the row at '6'.
                            if (refund_status == "REFUNDCLOSE")
                            {
                                setError("DS", "ORDERLIST_ID_" + orderListId, "wx_orderRefundConfirm", "退款查询结果——退款关闭", "退款查询失败：退款关闭");
                                WriteLog.AddErrorLog("wx_orderRefundConfirm", "退款查询时报错，退款关闭：orderListId:" + orderListId);
                                continue;
                            }
                            if (refund_status == "PROCESSING")
                            {
                                continue;
                            }
                            if (refund_status == "CHANGE")
                            {
                                setError("DS", "ORDERLIST_ID_" + orderListId, "wx_orderRefundConfirm", "退款查询结果——退款异常", "退款查询失败：退款异常，退款到银行发现用户的卡作废或者冻结了，导致原路退款银行卡失败，可前往商户平台（pay.weixin.qq.com）-交易中心，手动处理此笔退款。$n为下标，从0开始编号");
                                WriteLog.AddErrorLog("wx_orderRefundConfirm", "退款查询时报错，退款异常，退款到银行发现用户的卡作废或者冻结了，导致原路退款银行卡失败，可前往商户平台（pay.weixin.qq.com）-交易中心，手动处理此笔退款。$n为下标，从0开始编号：orderListId:" + orderListId);
                                continue;
                            }
                        }
                        else if (flagPayment.Contains("Alipay"))
                        {
                            AlipayAPI.AlipayConfig config = new AlipayAPI.AlipayConfig(flagPayment);
                            string resJSON = AlipayAPI.AlipayApi.OrderRefundQuery(transactionId, "", id);
                            Newtonsoft.Json.Linq.JObject jo = (Newtonsoft.Json.Linq.JObject)Newtonsoft.Json.JsonConvert.DeserializeObject(resJSON);
                            Newtonsoft.Json.Linq.JObject joSearch = (Newtonsoft.Json.Linq.JObject)jo["alipay_trade_fastpay_refund_query_response"];

                            // For Alipay only the response code is checked. A '10000' reply goes
                            // on to the bookkeeping without examining refund details.
                            string code = joSearch["code"].ToString();
                            if (code != "10000")
                            {
                                string msg = joSearch["msg"].ToString();
                                string subCode = joSearch["sub_code"].ToString();
                                string subMsg = joSearch["sub_msg"].ToString();
                                setError("DS", "ORDERLIST_ID_" + orderListId, "wx_orderRefundConfirm", "退款查询失败", "退款查询失败：" + msg + "-" + subCode + "-" + subMsg);
                                WriteLog.AddErrorLog("wx_orderRefundConfirm", "退款查询时报错：orderListId:" + orderListId + "------" + msg + "-" + subCode + "-" + subMsg);
                                continue;
                            }
                        }

                        //判断退款金额，不可以超过订单金额
                        if (Convert.ToDecimal(allRefundFeeS) + Convert.ToDecimal(refundFeeUnderS) > Convert.ToDecimal(allPriceS) || Convert.ToDecimal(refundFee) > Convert.ToDecimal(shangpinPriceS) * Convert.ToInt32(shangpinNumS) + Convert.ToDecimal(transportpriceS))
                        {
                            // The same two ceilings as in wx_orderRefundConfirm are checked again
                            // on order data read in this run. Failing here leaves the row at '6'
                            // although the gateway step has already run.
                            setError("DS", "ORDERLIST_ID_" + orderListId, "wx_orderRefundConfirm", "退款金额不能超过订单金额", "orderListId" + orderListId + "-----userId：" + user_id + "-----shopId：" + shop_id);
                            WriteLog.AddErrorLog("wx_orderRefundConfirm", "退款金额不能超过订单金额----orderListId:" + orderListId + "-----userId:" + user_id + "-----shopId:" + shop_id + "----------refundFee:" + refundFee + "-----allPrice:" + allPriceS);
                            continue;
                        }

                        // Uses the order values read before this batch. If REFUNDFEE plus
                        // REFUNDFEEUNDER already equals ALLPRICE, the order gets FLAGREFUND '1'
                        // and FLAGORDER '6'; otherwise it gets FLAGREFUND '2'. Either way
                        // refundFee moves from REFUNDFEEUNDER into REFUNDFEE. Example: ALLPRICE
                        // 100, REFUNDFEE 60 and REFUNDFEEUNDER 40 give '1'; with REFUNDFEEUNDER 30
                        // the result is '2'.
                        if (Convert.ToDecimal(allRefundFeeS) + Convert.ToDecimal(refundFeeUnderS) == Convert.ToDecimal(allPriceS))
                        {
                            sqlStr = string.Format(@"update DS_ORDER set FLAGREFUND='1',FLAGORDER='6',REFUNDFEE=REFUNDFEE+{3},REFUNDFEEUNDER=REFUNDFEEUNDER-{3} where ID='{0}' and USER_ID='{1}' and SHOP_ID='{2}'", order_id, user_id, shop_id, refundFee);
                            lstSqlRefund.Add(sqlStr);
                        }
                        else
                        {
                            sqlStr = string.Format(@"update DS_ORDER set FLAGREFUND='2',REFUNDFEE=REFUNDFEE+{3},REFUNDFEEUNDER=REFUNDFEEUNDER-{3} where ID='{0}' and USER_ID='{1}' and SHOP_ID='{2}'", order_id, user_id, shop_id, refundFee);
                            lstSqlRefund.Add(sqlStr);
                        }
                        // Adds this refund to the payment's REFUNDFEE, which the next partial
                        // refund reads back as refundFreeBF.
                        sqlStr = string.Format(@"update DS_BILLPAYMENT set FLAGREFUND='{3}',REFUNDFEE=REFUNDFEE+{4} where TRANSACTIONID='{0}' and TRADENO='{1}' and ID='{2}'", transactionId, tradeno, rId, flagRefundConfirmLast, refundFee);
                        lstSqlRefund.Add(sqlStr);

                        // FLAGCONFIRM '1' removes the row from this job's '6' selection and from
                        // wx_orderRefundConfirm's '0'/'2' selection.
                        sqlStr = string.Format(@"update DS_BILLREFUND set FLAGCONFIRM='{3}',TIMECHECK=SYSDATE where TRANSACTIONID='{0}' and TRADENO='{1}' and ID='{2}'", transactionId, tradeno, pId, "1");
                        lstSqlRefund.Add(sqlStr);

                        // Adds a history row with ID max(ID)+1 and FLAGORDERREFUND '16' or '17'.
                        // wx_orderRefundClose can select it once it is old enough, but its switch
                        // has no case for these flags and skips it.
                        sqlStr = string.Format(@"insert into DS_ORDERREFUND (ID,USER_ID,SHOP_ID,ORDERLIST_ID,BEIZHU,FLAGORDERREFUND,FLAGSHOW,TIMEWRITE) select max(ID)+1,'{0}','{1}','{2}','{3}','{4}','{5}',SYSDATE from DS_ORDERREFUND", user_id, shop_id, orderListId, "系统已退款，如有疑问请联系客服", flagType, "2");
                        lstSqlRefund.Add(sqlStr);

                        // The order line gets the new FLAGSTATE, FLAGAFTER '4' and TIMEEND.
                        // TIMEEND on lines in states '6' and '7' is what the second pass of
                        // wx_orderRefundApplyClose measures.
                        sqlStr = string.Format(@"update DS_ORDERLIST set FLAGSTATE='{2}',FLAGAFTER='4',REFUNDFEE=REFUNDFEE+{3},TIMEEND=SYSDATE where ID='{0}' and SHOP_ID='{1}'", orderListId, shop_id, flagOrder, refundFee);
                        lstSqlRefund.Add(sqlStr);

                        int resNum = DBHelper.ExecuteNonQueryNum(lstSqlRefund);
                        if (resNum <= 0)
                        {
                            resNum = DBHelper.ExecuteNonQueryNum(lstSqlRefund);
                            if (resNum <= 0)
                            {
                                string sqlAllInfo = string.Join(";", lstSqlRefund);
                                setError("DS", "ORDERLIST_ID_" + orderListId, "wx_orderRefundConfirm", "退款成功，sql运行失败", sqlAllInfo);
                                WriteLog.AddErrorLog("wx_orderRefundConfirm", "退款成功，sql运行失败，请及时处理：" + sqlAllInfo);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        setError("DS", "ORDERLIST_ID_" + orderListId, "wx_orderRefundConfirm", "退款失败", "退款失败原因：" + ex.ToString());
                        WriteLog.AddErrorLog("WxPayManager-orderConfirm", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                setError("DS", "ORDERLIST_ID_" + orderListId, "wx_orderRefundConfirm", "退款失败", "退款失败原因：" + ex.ToString());
                WriteLog.AddErrorLog("WxPayManager-orderConfirm", ex);
            }
        }

        /// <summary>
        /// 到款金额不一致订单的退款处理
        /// </summary>
        public void wx_orderRefundConfirmALL()
        {
            // Refunds in full every DS_BILLPAYMENT row with FLAGCONFIRM '2'. It creates a
            // DS_BILLREFUND row for the whole TOTALFEE and sends it to WeChat or Alipay. On
            // success one batch writes a ledger row, lowers the platform account, marks the refund
            // '1' and the payment '6', and sets FLAGORDER '6' on every order sharing the TRADENO
            // and FLAGSTATE '6' on all their lines. orderListId is never assigned here, so every
            // error sign is just 'ORDERLIST_ID_'.
            string orderListId = string.Empty;
            try
            {
                string sqlStr = string.Format(@"select ID,TRANSACTIONID,TOTALFEE,TRADENO,USER_ID,FLAGPAYMENT,ORDER_ID  from DS_BILLPAYMENT where FLAGCONFIRM='2'");

                DataTable dt = DBHelper.ExecuteSelectCommand(sqlStr);
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    try
                    {
                        string transactionId = dt.Rows[i]["TRANSACTIONID"].ToString();
                        string tradeno = dt.Rows[i]["TRADENO"].ToString();
                        string totalFee = dt.Rows[i]["TOTALFEE"].ToString();
                        // The refund amount is the whole payment.
                        string refundFee = totalFee;

                        string flagPayment = dt.Rows[i]["FLAGPAYMENT"].ToString();
                        string user_id = dt.Rows[i]["USER_ID"].ToString();
                        string order_id = dt.Rows[i]["ORDER_ID"].ToString();

                        //创建退款记录（退款订单表）
                        sqlStr = string.Format(@"insert into DS_BILLREFUND (ID,TRANSACTIONID,TOTALFEE,REFUNDFEE,USER_ID,FLAGPAYMENT,TRADENO,TIMEREFUND) select max(ID)+1,'{0}','{1}','{2}','{3}','{4}','{5}',SYSDATE from DS_BILLREFUND", transactionId, totalFee, refundFee, user_id, flagPayment, tradeno);
                        string id = string.Empty;
                        DBHelper.ExecuteNonQueryRefund(sqlStr, ref id);

                        List<string> sqlStrList = new List<string>();
                        string refundId = string.Empty;
                        string refundTransactionId = string.Empty;

                        if (flagPayment.Contains("wx"))
                        {
                            //微信退款申请
                            WxPayAPI.WxPayConfig config = new WxPayAPI.WxPayConfig(flagPayment);

                            // Fen conversion as in wx_orderRefundConfirm; the total and refund
                            // values are equal here.
                            int totalFeeI = (int)(Convert.ToDecimal(totalFee) * 100);
                            int refundFeeI = (int)(Convert.ToDecimal(refundFee) * 100);
                            DataTable refund = WxPayAPI.Refund.Run(transactionId, "", id, totalFeeI.ToString(), refundFeeI.ToString());//transaction_id 微信订单号
                            // An empty reply skips the payment without logging, and the refund row
                            // inserted above remains.
                            if (refund.Rows.Count <= 0)
                            {
                                continue;
                            }

                            if (refund.Rows[0]["return_code"].ToString() != "SUCCESS")
                            {
                                setError("DS", "ORDERLIST_ID_" + orderListId, "wx_orderRefundConfirm", "退款失败", "退款失败原因：" + refund.Rows[0]["return_msg"].ToString());
                                WriteLog.AddErrorLog("wx_orderRefundConfirm", "退款时报错：orderListId:" + orderListId + "--------" + refund.Rows[0]["return_msg"].ToString());
                                continue;
                            }
                            if (refund.Rows[0]["result_code"].ToString() != "SUCCESS")
                            {
                                string err_code_des = refund.Rows[0]["err_code_des"].ToString();
                                setError("DS", "ORDERLIST_ID_" + orderListId, "wx_orderRefundConfirm", "退款失败", "退款失败原因：" + err_code_des);
                                WriteLog.AddErrorLog("wx_orderRefundConfirm", "退款时报错：orderListId:" + orderListId + "------" + err_code_des);
                                continue;
                            }

                            refundId = refund.Rows[0]["refund_id"].ToString();//退款号
                            refundTransactionId = refund.Rows[0]["transaction_id"].ToString();
                            if (string.IsNullOrEmpty(refundId) || string.IsNullOrEmpty(refundTransactionId))
                            {
                                continue;
                            }

                            // Ledger IDs here have the form user_id + '_' + counter. The user's
                            // latest ID by JLH is read and its second '_'-separated part is
                            // incremented, so '1001_7' gives '1001_8'. An ID without '_' restarts
                            // the counter at 1.
                            string usrId = DBHelper.ExecuteScalar(string.Format(@"select ID from DS_WARTER_PAY where USER_ID='{0}' order by JLH desc", user_id));
                            string jl = "1";
                            if (usrId.Contains("_"))
                            {
                                jl = (Convert.ToInt64(usrId.Split('_')[1]) + 1).ToString();
                            }
                            // This ledger variant records the user's REMAINER falling and the shop
                            // EARNING and platform TOTAL_FEE rising by the fee. SHOP_ID is the
                            // literal placeholder {12}, and the LEFT JOIN to BRANCH on that value
                            // lets the row be written even when no branch matches.
                            sqlStr = @"insert into DS_WARTER_PAY (REMAINER_BEFORE,REMAINER,EARNING_SHOP_BEFORE,EARNING_SHOP,EARNING_BEFORE,EARNING,ID,PAY_NAME,USER_ID,SHOP_ID,FEE,ORDER_ID,PAYMENT_ID,REFUND_ID,FLAG_PAYMENT,PAY_TYPE,BEIZHU,TIME_WRITE) select A.REMAINER,A.REMAINER-{0},B.EARNING,B.EARNING+{0},C.TOTAL_FEE,C.TOTAL_FEE+{0},'{1}','{2}','{3}','{12}','{4}','{5}','{6}','{7}','{8}','{9}','{10}',SYSDATE from DS_USER A,DS_PLATFORM_ACCOUNT C left join BRANCH B on B.BRANCH_ID='{12}' where A.ID={11} and C.FLAG_PAYMENT='{13}'";
                            // ORDER_ID is left empty in the WeChat branch and filled with order_id
                            // in the Alipay branch. PAYMENT_ID takes the transaction ID and
                            // REFUND_ID the new refund row ID.
                            sqlStr = string.Format(sqlStr, totalFee, user_id + "_" + jl, "付款与订单金额不一致退款记录", user_id, totalFee, "", transactionId, id, flagPayment, "2", "用户退款", user_id, "无", flagPayment);
                            sqlStrList.Add(sqlStr);


                            // Only the platform account is changed by this method; no BRANCH or
                            // DS_USER update is queued.
                            sqlStr = string.Format(@"update DS_PLATFORM_ACCOUNT set TOTAL_FEE=TOTAL_FEE-{1},TIME_UPDATE=SYSDATE where FLAG_PAYMENT='{0}' ", flagPayment, totalFee);
                            sqlStrList.Add(sqlStr);
                        }
                        else if (flagPayment.Contains("Alipay"))
                        {
                            AlipayAPI.AlipayConfig config = new AlipayAPI.AlipayConfig(flagPayment);
                            // Alipay refunds the same yuan amount under the new refund row ID.
                            string resJSON = AlipayAPI.AlipayApi.OrderRefund(transactionId, "", id, refundFee);
                            Newtonsoft.Json.Linq.JObject jo = (Newtonsoft.Json.Linq.JObject)Newtonsoft.Json.JsonConvert.DeserializeObject(resJSON);
                            Newtonsoft.Json.Linq.JObject joRefund = (Newtonsoft.Json.Linq.JObject)jo["alipay_trade_refund_response"];

                            string code = joRefund["code"].ToString();
                            if (code != "10000")
                            {
                                //退款失败处理
                                string msg = joRefund["msg"].ToString();
                                string subCode = joRefund["sub_code"].ToString();
                                string subMsg = joRefund["sub_msg"].ToString();
                                setError("DS", "ORDERLIST_ID_" + orderListId, "wx_orderRefundConfirm", "退款失败", "退款失败原因：" + msg + "-" + subCode + "-" + subMsg);
                                WriteLog.AddErrorLog("wx_orderRefundConfirm", "退款时报错：orderListId:" + orderListId + "------" + msg + "-" + subCode + "-" + subMsg);
                                continue;
                            }

                            refundId = joRefund["trade_no"].ToString();//退款号
                            refundTransactionId = joRefund["trade_no"].ToString();
                            if (string.IsNullOrEmpty(refundId) || string.IsNullOrEmpty(refundTransactionId))
                            {
                                continue;
                            }

                            // Same ledger ID scheme as the WeChat branch.
                            string usrId = DBHelper.ExecuteScalar(string.Format(@"select ID from DS_WARTER_PAY where USER_ID='{0}' order by JLH desc", user_id));
                            string jl = "1";
                            if (usrId.Contains("_"))
                            {
                                jl = (Convert.ToInt64(usrId.Split('_')[1]) + 1).ToString();
                            }
                            sqlStr = @"insert into DS_WARTER_PAY (REMAINER_BEFORE,REMAINER,EARNING_SHOP_BEFORE,EARNING_SHOP,EARNING_BEFORE,EARNING,ID,PAY_NAME,USER_ID,SHOP_ID,FEE,ORDER_ID,PAYMENT_ID,REFUND_ID,FLAG_PAYMENT,PAY_TYPE,BEIZHU,TIME_WRITE) select A.REMAINER,A.REMAINER-{0},B.EARNING,B.EARNING+{0},C.TOTAL_FEE,C.TOTAL_FEE+{0},'{1}','{2}','{3}','{12}','{4}','{5}','{6}','{7}','{8}','{9}','{10}',SYSDATE from DS_USER A,DS_PLATFORM_ACCOUNT C left join BRANCH B on B.BRANCH_ID='{12}' where A.ID={11} and C.FLAG_PAYMENT='{13}'";
                            sqlStr = string.Format(sqlStr, totalFee, user_id + "_" + jl, "付款与订单金额不一致退款记录", user_id, totalFee, order_id, transactionId, id, flagPayment, "2", "用户退款", user_id, "无", flagPayment);
                            sqlStrList.Add(sqlStr);


                            sqlStr = string.Format(@"update DS_PLATFORM_ACCOUNT set TOTAL_FEE=TOTAL_FEE-{1},TIME_UPDATE=SYSDATE where FLAG_PAYMENT='{0}' ", flagPayment, totalFee);
                            sqlStrList.Add(sqlStr);
                        }
                        else
                        {
                            setError("DS", "ORDERLIST_ID_" + orderListId, "wx_orderRefundConfirm", "退款失败", "退款失败原因-类型出错：flagPayment：" + flagPayment);
                            WriteLog.AddErrorLog("WxPayManager-orderConfirm", "退款失败原因-类型出错：flagPayment：" + flagPayment);
                            continue;
                        }

                        //退款申请成功，修改退款申请表状态
                        sqlStr = string.Format(@"update DS_BILLREFUND set REFUNDID='{3}',FLAGCONFIRM='{4}',TIMECHECK=SYSDATE where TRANSACTIONID='{0}' and TRADENO='{1}' and ID='{2}' ", transactionId, tradeno, id, refundId, "1");
                        sqlStrList.Add(sqlStr);
                        //退款申请成功，修改付款表标志位
                        sqlStr = string.Format(@"update DS_BILLPAYMENT set FLAGCONFIRM='{2}' where TRANSACTIONID='{0}' and ID='{1}'", transactionId, dt.Rows[i]["ID"], "6");
                        sqlStrList.Add(sqlStr);
                        //退款申请成功，修改订单表标志位
                        sqlStr = string.Format(@"update DS_ORDER set FLAGORDER='6',REFUNDTRANFEE='{1}' where TRADENO='{0}'", tradeno, refundFee);
                        sqlStrList.Add(sqlStr);
                        //退款申请成功，修改订单商品表标志位
                        sqlStr = string.Format(@"select WM_CONCAT(ID) from DS_ORDER where TRADENO='{0}'", tradeno);
                        // WM_CONCAT returns the order IDs joined by commas, which are spliced into
                        // the IN list below. It runs before the batch, so it sees the orders as
                        // they stand now.
                        string orderIds = DBHelper.ExecuteScalar(sqlStr);
                        // If no order has this TRADENO, the IN list is empty, the statement is
                        // invalid, and the whole batch reports failure.
                        sqlStr = string.Format(@"update DS_ORDERLIST set FLAGSTATE='6' where ORDER_ID in ({0})", orderIds);
                        sqlStrList.Add(sqlStr);

                        int resNum = DBHelper.ExecuteNonQueryNum(sqlStrList);
                        if (resNum <= 0)
                        {
                            resNum = DBHelper.ExecuteNonQueryNum(sqlStrList);
                            if (resNum <= 0)
                            {
                                string sqlAllInfo = string.Join(";", sqlStrList);
                                setError("DS", "ORDERLIST_ID_" + orderListId, "wx_orderRefundConfirm", "退款成功，sql运行失败", sqlAllInfo);
                                WriteLog.AddErrorLog("wx_orderRefundConfirm", "退款成功，sql运行失败，请及时处理：" + sqlAllInfo);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        setError("DS", "ORDERLIST_ID_" + orderListId, "wx_orderRefundConfirm", "退款失败", "退款失败原因：" + ex.ToString());
                        WriteLog.AddErrorLog("WxPayManager-orderConfirm", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                setError("DS", "ORDERLIST_ID_" + orderListId, "wx_orderRefundConfirm", "退款失败", "退款失败原因：" + ex.ToString());
                WriteLog.AddErrorLog("WxPayManager-orderConfirm", ex);
            }
        }

        /// <summary>  
        /// 后台系统自动处理超时的退款退货申请（店铺未及时处理的自动通过，超时未处理的换货/退货申请自动关闭）
        /// </summary>  
        public void wx_orderRefundClose()
        { 
            // Sweeps stale after-sale requests. For each order line it takes only the newest
            // DS_ORDERREFUND row (max ID per ORDERLIST_ID), and only if that row is at least
            // ORDER_REFUND_DAY days old and its flag is not in the listed finished set. Flags '0',
            // '1' and '7' are approved into a refund by wx_orderRefund; '2', '5', '9', '10' and
            // '11' are closed by wx_orderRefundCloseSystem. Both helpers add a newer row with the
            // excluded flag '15', so a line is handled once.
            try
            {
                // The cutoff is now minus ORDER_REFUND_DAY days, formatted to match the to_date
                // mask in the query.
                string timeLimit = DateTime.Now.AddDays(-ORDER_REFUND_DAY).ToString("yyyy-MM-dd HH:mm:ss");
                string sqlStrAgainStep = string.Format(@"select USER_ID,SHOP_ID,a.ORDERLIST_ID,FLAGORDERREFUND,REFUNFLAG,REFUNDFEE,FLAGSHOW from DS_ORDERREFUND a,(select ORDERLIST_ID,max(id) as id  from DS_ORDERREFUND group by ORDERLIST_ID) b  where a.ID<>0 and a.id=b.id and a.TIMEWRITE<=to_date('{0}','YYYY-MM-DD HH24:MI:SS') and FLAGORDERREFUND not in ('3','4','6','8','12','13','14','15')", timeLimit);
                DataTable dtRefund = DBHelper.ExecuteSelectCommand(sqlStrAgainStep);

                string flagOrderRefund = string.Empty;
                string user_id = string.Empty;
                string shop_id = string.Empty;
                string orderListId = string.Empty;

                for (int i = 0; i < dtRefund.Rows.Count; i++)
                {
                    flagOrderRefund = dtRefund.Rows[i]["FLAGORDERREFUND"].ToString();
                    user_id = dtRefund.Rows[i]["USER_ID"].ToString();
                    shop_id = dtRefund.Rows[i]["SHOP_ID"].ToString();
                    orderListId = dtRefund.Rows[i]["ORDERLIST_ID"].ToString();
                    switch (flagOrderRefund)
                    {
                        //退款请求
                        case "0":
                        case "1":
                        case "7":
                            // Each helper does its own checks and error logging inside a try, so
                            // continue simply moves on to the next row.
                            wx_orderRefund(orderListId, user_id, shop_id, flagOrderRefund);
                            continue;
                        case "2":
                        case "5":
                        case "9":
                        case "10":
                        case "11":
                            wx_orderRefundCloseSystem(orderListId, user_id, shop_id, flagOrderRefund);
                            continue;
                        default:
                            continue;
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog.AddErrorLog("WxPayManager-wx_orderRefundClose", ex);
            }
        }

        //退货退款
        private void wx_orderRefund(string orderListId, string userId, string shopId, string flagReund)
        {
            // Approves an unanswered refund or return request automatically after rechecking the
            // order and the newest request. One batch restores stock, inserts a DS_BILLREFUND row
            // with REFUNDID empty and the order line in TRADENO_REFUND, and adds a DS_ORDERREFUND
            // history row with flag '15' and the approval reason. Every failed check logs, records
            // an error and returns without writing.
            string sqlStr = string.Empty;
            try
            {
                sqlStr = string.Format(@"select DS_ORDERLIST.SHANGPIN_ID,DS_ORDER.REFUNDFEEUNDER,DS_ORDER.USER_ID,DS_ORDER.SHOP_ID,FLAGSTATE,DS_ORDERLIST.ORDER_ID,FLAGPAYMENT,TRADENO,ALLPRICE,TRANSPORTPRICE,SHANGPIN_PRICE,SHANGPIN_NUM,DS_ORDER.REFUNDFEE,DS_ORDER.FLAGORDER,DS_ORDER.FLAGCONFIRM from DS_ORDER,DS_ORDERLIST where DS_ORDER.ID=DS_ORDERLIST.ORDER_ID and DS_ORDERLIST.ID='{0}' and DS_ORDERLIST.SHOP_ID='{1}'", orderListId, shopId);
                DataTable dtBillrefundS = DBHelper.ExecuteSelectCommand(sqlStr);
                // The order line must exist for this shop; this is the only query whose result is
                // checked for emptiness before Rows[0] is read.
                if (dtBillrefundS.Rows.Count <= 0)//订单记录没有退款相关数据
                {
                    setError("DS", "ORDERLIST_ID_" + orderListId, "wx_orderRefund", "参数错误", "orderListId" + orderListId + "-----userId：" + userId + "-----shopId：" + shopId);
                    WriteLog.AddErrorLog("wx_orderRefund", "参数错误----" + orderListId + "-----" + userId + "-----" + shopId);
                    return;
                }

                // Cancelled ('5') and unpaid ('0') orders are refused, and so are orders with
                // FLAGCONFIRM '2', whose full refund belongs to wx_orderRefundConfirmALL.
                if (dtBillrefundS.Rows[0]["FLAGORDER"].ToString() == "5")//已取消订单
                {
                    setError("DS", "ORDERLIST_ID_" + orderListId, "wx_orderRefund", "订单标志（---已取消订单-）错误，无法自动退款", "orderListId" + orderListId + "-----userId：" + userId + "-----shopId：" + shopId);
                    WriteLog.AddErrorLog("wx_orderRefund", "请确认该订单可以退款退货！---已取消订单-" + orderListId + "-----" + userId + "-----" + shopId);
                    return;
                }
                if (dtBillrefundS.Rows[0]["FLAGORDER"].ToString() == "0")//未付款订单
                {
                    setError("DS", "ORDERLIST_ID_" + orderListId, "wx_orderRefund", "订单标志（---未付款订单-）错误，无法自动退款", "orderListId" + orderListId + "-----userId：" + userId + "-----shopId：" + shopId);
                    WriteLog.AddErrorLog("wx_orderRefund", "请确认该订单可以退款退货！--未付款订单--" + orderListId + "-----" + userId + "-----" + shopId);
                    return;
                }

                if (dtBillrefundS.Rows[0]["FLAGCONFIRM"].ToString() == "2")//到款金额不一致订单
                {
                    setError("DS", "ORDERLIST_ID_" + orderListId, "wx_orderRefund", "订单标志（---到款金额不一致订单-）错误，无法自动退款", "orderListId" + orderListId + "-----userId：" + userId + "-----shopId：" + shopId);
                    WriteLog.AddErrorLog("wx_orderRefund", "请确认该订单可以退款退货！--到款金额不一致订单--" + orderListId + "-----" + userId + "-----" + shopId);
                    return;
                }
                string spId = dtBillrefundS.Rows[0]["SHANGPIN_ID"].ToString();
                string flagState = dtBillrefundS.Rows[0]["FLAGSTATE"].ToString();
                string orderId = dtBillrefundS.Rows[0]["ORDER_ID"].ToString();
                string flagPayment = dtBillrefundS.Rows[0]["FLAGPAYMENT"].ToString();
                string tradeno = dtBillrefundS.Rows[0]["TRADENO"].ToString();
                string allPrice = dtBillrefundS.Rows[0]["ALLPRICE"].ToString();
                string refundFeeS = dtBillrefundS.Rows[0]["REFUNDFEE"].ToString();
                string shangpinPrice = dtBillrefundS.Rows[0]["SHANGPIN_PRICE"].ToString();
                string shangpinNum = dtBillrefundS.Rows[0]["SHANGPIN_NUM"].ToString();
                string transportPrice = dtBillrefundS.Rows[0]["TRANSPORTPRICE"].ToString();
                string refundFeeUnderS = dtBillrefundS.Rows[0]["REFUNDFEEUNDER"].ToString();
                // Re-reads the newest request for the line. If another request was written after
                // the sweep query, its flag differs and the line is left for a later run.
                sqlStr = string.Format(@"select * from(select FLAGORDERREFUND,TIMEWRITE from DS_ORDERREFUND where ORDERLIST_ID='{0}' and SHOP_ID='{1}' order by ID desc) where ROWNUM=1", orderListId, shopId);
                dtBillrefundS = DBHelper.ExecuteSelectCommand(sqlStr);
                string refundLateFlag = dtBillrefundS.Rows[0]["FLAGORDERREFUND"].ToString();
                string refundTime = dtBillrefundS.Rows[0]["TIMEWRITE"].ToString();
                if (refundLateFlag != flagReund)
                {
                    //退款表中标志错误
                    setError("DS", "ORDERLIST_ID_" + orderListId, "wx_orderRefund", "退款表中订单标志错误，无法自动退款", "orderListId" + orderListId + "-----userId：" + userId + "-----shopId：" + shopId);
                    WriteLog.AddErrorLog("wx_orderRefund", "sql出错，该订单商品的标志位查询出错----orderListId:" + orderListId + "-----userId:" + userId + "-----shopId:" + shopId + "------flagReund:" + flagReund + "-----refundLateFlag:" + refundLateFlag);
                    return;
                }
                DateTime reTime = Convert.ToDateTime(refundTime);
                // Same age rule as the sweep, but using RefundDay: the newest request must be at
                // least five days old. A request written five days and one hour ago passes; one
                // written four days ago is rejected.
                if (reTime.AddDays(RefundDay) > DateTime.Now)
                {
                    setError("DS", "ORDERLIST_ID_" + orderListId, "wx_orderRefund", "退款表中订单自动关闭时间错误", "orderListId" + orderListId + "-----userId：" + userId + "-----shopId：" + shopId);
                    WriteLog.AddErrorLog("wx_orderRefund", "sql出错，该订单商品未达到自动关闭阶段----orderListId:" + orderListId + "-----userId:" + userId + "-----shopId:" + shopId + "------flagReund:" + flagReund + "-----refundLateFlag:" + refundLateFlag);
                    return;
                }

                string flagRefundF = "";
                string reasonRefund = "";
                // The flag must match the line state. A refund request ('0') needs FLAGSTATE '0',
                // and a return request ('1' or '7') needs FLAGSTATE '1'. flagRefundF becomes the
                // REFUNFLAG used to find the requested amount.
                if (flagState == "0")
                {
                    if (flagReund != "0")
                    {
                        //退款表中标志错误
                        setError("DS", "ORDERLIST_ID_" + orderListId, "wx_orderRefund", "退款表中订单标志错误", "orderListId" + orderListId + "-----userId：" + userId + "-----shopId：" + shopId);
                        WriteLog.AddErrorLog("wx_orderRefund", "没有申请退款-----------sql出错，该订单商品的标志位查询出错----orderListId:" + orderListId + "-----userId:" + userId + "-----shopId:" + shopId + "------flagReund:" + flagReund + "-----");
                        return;
                    }
                    reasonRefund = "店铺未及时处理退款申请，退款申请自动通过，我们将在2个工作日内退款";
                    flagRefundF = "0";
                }
                else if (flagState == "1")
                {
                    if (flagReund != "7" && flagReund != "1")
                    {
                        //退款表中标志错误
                        setError("DS", "ORDERLIST_ID_" + orderListId, "wx_orderRefund", "退款表中订单标志错误", "orderListId" + orderListId + "-----userId：" + userId + "-----shopId：" + shopId);
                        WriteLog.AddErrorLog("wx_orderRefund", "没有申请退货-----------sql出错，该订单商品的标志位查询出错----orderListId:" + orderListId + "-----userId:" + userId + "-----shopId:" + shopId + "------flagReund:" + flagReund + "-----");
                        return;
                    }
                    reasonRefund = "店铺未及时处理退货申请，退货申请自动通过，我们将在2个工作日内退款";
                    flagRefundF = "1";
                }
                else
                {
                    //退款表中标志错误
                    setError("DS", "ORDERLIST_ID_" + orderListId, "wx_orderRefund", "退款表中订单标志错误", "orderListId" + orderListId + "-----userId：" + userId + "-----shopId：" + shopId);
                    WriteLog.AddErrorLog("wx_orderRefund", "没有申请退款退货-----------sql出错，该订单商品的标志位查询出错----orderListId:" + orderListId + "-----userId:" + userId + "-----shopId:" + shopId + "------flagReund:" + flagReund + "-----");
                    return;
                }
                // Takes the REFUNDFEE of the newest request row carrying that REFUNFLAG as the
                // amount to refund.
                sqlStr = string.Format(@"select * from (select REFUNDFEE from DS_ORDERREFUND where ORDERLIST_ID='{0}' and SHOP_ID='{1}' and REFUNFLAG='{2}' order by ID desc) where ROWNUM=1", orderListId, shopId, flagRefundF);
                string refundFeeBase = DBHelper.ExecuteScalar(sqlStr);

                List<string> lstSqlAll = new List<string>();

                // The same two ceilings as in wx_orderRefundConfirm, applied to the requested
                // amount refundFeeBase.
                if ((Convert.ToDecimal(refundFeeS) + Convert.ToDecimal(refundFeeUnderS)) > Convert.ToDecimal(allPrice) || Convert.ToDecimal(refundFeeBase) > Convert.ToDecimal(shangpinPrice) * Convert.ToInt32(shangpinNum) + Convert.ToDecimal(transportPrice))
                {
                    setError("DS", "ORDERLIST_ID_" + orderListId, "wx_orderRefund", "退款金额不能超过订单金额", "orderListId" + orderListId + "-----userId：" + userId + "-----shopId：" + shopId);
                    WriteLog.AddErrorLog("wx_orderRefund", "退款金额不能超过订单金额----orderListId:" + orderListId + "-----userId:" + userId + "-----shopId:" + shopId + "------flagReund:" + flagReund + "-----refundFee:" + refundFeeBase + "-----allPrice:" + allPrice);
                    return;
                }

                // Only a payment confirmed on both flags qualifies, and FLAGCONFIRMAGAIN '1' is
                // set by wx_orderConfirm or alipay_orderConfirm. If several rows match, the first
                // one returned is used.
                sqlStr = string.Format(@"select ID,TRANSACTIONID,TOTALFEE,REFUNDFEE from DS_BILLPAYMENT where TRADENO='{0}' and FLAGCONFIRM='1' and FLAGCONFIRMAGAIN='1'", tradeno);
                DataTable dtBillpayment = DBHelper.ExecuteSelectCommand(sqlStr);
                if (dtBillpayment.Rows.Count <= 0)
                {
                    setError("DS", "ORDERLIST_ID_" + orderListId, "wx_orderRefund", "在付款表中没有该付款记录", "orderListId" + orderListId + "-----userId：" + userId + "-----shopId：" + shopId);
                    WriteLog.AddErrorLog("wx_orderRefund", "在付款表中没有该付款记录----orderListId:" + orderListId + "-----userId:" + userId + "-----shopId:" + shopId + "------flagReund:" + flagReund + "-----refundFee:" + refundFeeBase + "-----allPrice:" + allPrice);
                    return;
                }

                string billpaymentId = dtBillpayment.Rows[0]["ID"].ToString();
                string totalFree = dtBillpayment.Rows[0]["TOTALFEE"].ToString();
                string refundFreeBF = dtBillpayment.Rows[0]["REFUNDFEE"].ToString();
                string transactionId = dtBillpayment.Rows[0]["TRANSACTIONID"].ToString();

                if (Convert.ToDecimal(refundFeeBase) > Convert.ToDecimal(totalFree))
                {
                    setError("DS", "ORDERLIST_ID_" + orderListId, "wx_orderRefund", "微信订单中退款金额超限", "orderListId" + orderListId + "-----userId：" + userId + "-----shopId：" + shopId);
                    WriteLog.AddErrorLog("wx_orderRefund", "微信订单中退款金额超限----orderListId:" + orderListId + "-----userId:" + userId + "-----shopId:" + shopId + "------flagReund:" + flagReund + "-----refundFee:" + refundFeeBase + "-----totalFee:" + totalFree);
                    return;
                }

                // Stock is restored in full for the line's SHANGPIN_NUM, whatever the refund
                // amount.
                sqlStr = string.Format(@"update DS_SHANGPIN set KUCUN=KUCUN+{1},SOLDNUM=SOLDNUM-{1} where ID='{0}'", spId, shangpinNum);
                lstSqlAll.Add(sqlStr);

                // TRADENO_REFUND and ORDERLIST_ID both receive orderListId. TOTALFEE and
                // TRANSACTIONID come from the payment row, so the refund job can check the amount
                // against that payment.
                sqlStr = string.Format(@"insert into DS_BILLREFUND (ID,REFUNDFEE,ORDER_ID,TRADENO_REFUND,ORDERLIST_ID,SHOP_ID,USER_ID,FLAGPAYMENT,TRANSACTIONID,TRADENO,TOTALFEE,TIMEREFUND) select max(ID)+1,'{0}','{1}','{2}','{3}','{4}','{5}','{6}','{7}','{8}','{9}',SYSDATE from DS_BILLREFUND", refundFeeBase, orderId, orderListId, orderListId, shopId, userId, flagPayment, transactionId, tradeno, totalFree);
                lstSqlAll.Add(sqlStr);

                // Flag '15' makes this the newest row for the line and is in wx_orderRefundClose's
                // excluded set, so the line is not swept again. MANAGER_ID is '1' and FLAGSHOW
                // '2'.
                sqlStr = string.Format(@"insert into DS_ORDERREFUND (ID,USER_ID,SHOP_ID,ORDERLIST_ID,BEIZHU,FLAGORDERREFUND,FLAGSHOW,MANAGER_ID,TIMEWRITE) select max(ID)+1,'{0}','{1}','{2}','{3}','{4}','{5}','{6}',SYSDATE from DS_ORDERREFUND", userId, shopId, orderListId, reasonRefund, "15", "2", "1");
                lstSqlAll.Add(sqlStr);

                int resNum = DBHelper.ExecuteNonQueryNum(lstSqlAll);
                if (resNum <= 0)
                {
                    resNum = DBHelper.ExecuteNonQueryNum(lstSqlAll);
                    if (resNum <= 0)
                    {
                        string sqlAllInfo = string.Empty;
                        for (int i = 0; i < lstSqlAll.Count; i++)
                        {
                            sqlAllInfo += lstSqlAll[i] + ";";
                        }
                        setError("DS", "ORDERLIST_ID_" + orderListId, "wx_orderRefund", "退款成功，sql运行失败", sqlAllInfo);
                        WriteLog.AddErrorLog("wx_orderRefund", "退款成功，sql运行失败，请及时处理：" + sqlAllInfo);
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog.AddErrorLog("wx_orderRefund", ex);
            }
        }

        //自动关闭退货退款
        private void wx_orderRefundCloseSystem(string orderListId, string userId, string shopId, string flagReund)
        {
            // Closes stale exchange or return requests without refunding. It rechecks the newest
            // request and its age as wx_orderRefund does, maps the line state and request flag to
            // a new line FLAGSTATE and a reason text, then in one batch sets that state with
            // TIMEEND and adds a flag '15' history row.
            try
            {
                string sqlStr = string.Empty;
                sqlStr = string.Format(@"select DS_ORDER.USER_ID,DS_ORDER.SHOP_ID,FLAGSTATE,DS_ORDERLIST.ORDER_ID,FLAGPAYMENT,TRADENO,ALLPRICE,SHANGPIN_PRICE,SHANGPIN_NUM from DS_ORDER,DS_ORDERLIST where DS_ORDER.ID=DS_ORDERLIST.ORDER_ID and DS_ORDERLIST.ID='{0}' and DS_ORDERLIST.SHOP_ID='{1}'", orderListId, shopId);
                DataTable dtBillrefundS = DBHelper.ExecuteSelectCommand(sqlStr);
                if (dtBillrefundS.Rows.Count <= 0)
                {
                    setError("DS", "ORDERLIST_ID_" + orderListId, "wx_orderRefundCloseSystem", "在退款表中没有该付款记录", "orderListId" + orderListId + "-----userId：" + userId + "-----shopId：" + shopId);
                    WriteLog.AddErrorLog("wx_orderRefund", "没有该用户该店铺的记录----" + orderListId + "-----" + userId + "-----" + shopId);
                    return;
                }
                sqlStr = string.Format(@"select * from(select FLAGORDERREFUND,TIMEWRITE from DS_ORDERREFUND where ORDERLIST_ID='{0}' and SHOP_ID='{1}' order by ID desc) where ROWNUM=1", orderListId, shopId);
                DataTable dtOrderRefund = DBHelper.ExecuteSelectCommand(sqlStr);
                // If the newest request changed after the sweep query, the line is left alone.
                if (dtOrderRefund.Rows[0]["FLAGORDERREFUND"].ToString() != flagReund)
                {
                    setError("DS", "ORDERLIST_ID_" + orderListId, "wx_orderRefundCloseSystem", "在退款表中标志错误", "orderListId" + orderListId + "-----userId：" + userId + "-----shopId：" + shopId);
                    WriteLog.AddErrorLog("wx_orderRefund", "sql出错，该订单商品的标志位查询出错----orderListId:" + orderListId + "-----userId:" + userId + "-----shopId:" + shopId + "------flagReund:" + flagReund + "-----");
                    return;
                }
                // Same RefundDay age check as in wx_orderRefund.
                DateTime reTime = Convert.ToDateTime(dtOrderRefund.Rows[0]["TIMEWRITE"]);
                if (reTime.AddDays(RefundDay) > DateTime.Now)
                {
                    setError("DS", "ORDERLIST_ID_" + orderListId, "wx_orderRefundCloseSystem", "退款表中订单自动关闭时间错误", "orderListId" + orderListId + "-----userId：" + userId + "-----shopId：" + shopId);
                    WriteLog.AddErrorLog("wx_orderRefund", "sql出错，该订单商品未达到自动关闭阶段----orderListId:" + orderListId + "-----userId:" + userId + "-----shopId:" + shopId + "------flagReund:" + flagReund + "-----");
                    return;
                }

                string flagState = "0";
                string reasonRefund = "";
                // Exchange lines (FLAGSTATE '2'): flags '2', '9' and '10' close the request with
                // state '11', and flag '11' ends it with state '8'. Return lines ('1') accept only
                // flag '5' and get state '10'. Every other combination is logged and left
                // unchanged.
                if (dtBillrefundS.Rows[0]["FLAGSTATE"].ToString() == "2")
                {
                    flagState = "11";//换货申请关闭
                    if (flagReund == "2")
                    {
                        reasonRefund = "店铺未及时处理换货请求，如果不满意商品可以申请退货，申请关闭";
                    }
                    else if (flagReund == "9")
                    {
                        reasonRefund = "买家未及时处理换货请求，申请关闭";
                    }
                    else if (flagReund == "10")
                    {
                        reasonRefund = "店铺未及时处理换货请求，如果不满意商品可以重新申请退货，申请关闭";
                    }
                    else if (flagReund == "11")
                    {
                        reasonRefund = "买家未及时处理换货请求，申请成功";
                        flagState = "8";
                    }
                    else
                    {
                        //退款表中标志错误
                        setError("DS", "ORDERLIST_ID_" + orderListId, "wx_orderRefundCloseSystem", "在退款表中标志错误", "orderListId" + orderListId + "-----userId：" + userId + "-----shopId：" + shopId);
                        WriteLog.AddErrorLog("wx_orderRefund", "sql出错，该订单商品的标志位查询出错----orderListId:" + orderListId + "-----userId:" + userId + "-----shopId:" + shopId + "------flagReund:" + flagReund + "-----");
                        return;
                    }
                }
                else if (dtBillrefundS.Rows[0]["FLAGSTATE"].ToString() == "1")
                {
                    if (flagReund != "5")
                    {
                        setError("DS", "ORDERLIST_ID_" + orderListId, "wx_orderRefundCloseSystem", "在退款表中标志错误", "orderListId" + orderListId + "-----userId：" + userId + "-----shopId：" + shopId);
                        WriteLog.AddErrorLog("wx_orderRefund", "sql出错，该订单商品的标志位查询出错----orderListId:" + orderListId + "-----userId:" + userId + "-----shopId:" + shopId + "------flagReund:" + flagReund + "-----");
                        return;
                    }
                    flagState = "10";//退货申请不通过
                    reasonRefund = "用户未及时处理退货申请，系统关闭请求，退货失败";
                }
                else
                {
                    setError("DS", "ORDERLIST_ID_" + orderListId, "wx_orderRefundCloseSystem", "在退款表中标志错误", "orderListId" + orderListId + "-----userId：" + userId + "-----shopId：" + shopId);
                    WriteLog.AddErrorLog("wx_orderRefund", "sql出错，该订单商品的标志位查询出错----orderListId:" + orderListId + "-----userId:" + userId + "-----shopId:" + shopId + "------flagReund:" + flagReund + "-----");
                    return;
                }
                List<string> lstSqlAll = new List<string>();

                // TIMEEND starts the after-sale window that wx_orderRefundApplyClose measures for
                // lines in states '8', '10' and '11'.
                sqlStr = string.Format(@"update DS_ORDERLIST set FLAGSTATE='{2}',TIMEEND=SYSDATE where ID='{0}' and SHOP_ID='{1}'", orderListId, shopId, flagState);
                lstSqlAll.Add(sqlStr);

                // Flag '15' ends the sweep for this line, as in wx_orderRefund.
                sqlStr = string.Format(@"insert into DS_ORDERREFUND (ID,USER_ID,SHOP_ID,ORDERLIST_ID,BEIZHU,FLAGORDERREFUND,FLAGSHOW,MANAGER_ID,TIMEWRITE) select max(ID)+1,'{0}','{1}','{2}','{3}','{4}','{5}','{6}',SYSDATE from DS_ORDERREFUND", userId, shopId, orderListId, reasonRefund, "15", "2", "1");
                lstSqlAll.Add(sqlStr);

                int resNum = DBHelper.ExecuteNonQueryNum(lstSqlAll);
                if (resNum <= 0)
                {
                    resNum = DBHelper.ExecuteNonQueryNum(lstSqlAll);
                    if (resNum <= 0)
                    {
                        string sqlAllInfo = string.Join(";", lstSqlAll);
                        setError("DS", "ORDERLIST_ID_" + orderListId, "wx_orderRefundCloseSystem", "自动关闭退款流程，sql运行失败", sqlAllInfo);
                        WriteLog.AddErrorLog("wx_orderRefund", "系统自动关闭申请出错，sql运行失败，请及时处理：" + sqlAllInfo);
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog.AddErrorLog("wx_orderRefund", ex);
            }
        }

        /// <summary>  
        /// 后台系统自动关闭退款售后申请（过了售后时间自动关闭售后选项）
        /// </summary>  
        public void wx_orderRefundApplyClose()
        {
            try
            {
                // Closes after-sale windows in three passes. First, lines received (FLAGSTATE '3')
                // more than the product's REFUNDAPPLY days ago get FLAGAFTER and FLAGSTATE '4'.
                // Second, lines in states '6' to '12' whose TIMEEND is older than REFUNDAPPLY get
                // FLAGAFTER '4'. Third, each order with FLAGAFTER '0' and FLAGORDER '3' or '6'
                // whose lines are all FLAGAFTER '4' gets FLAGAFTER '4', which makes it eligible
                // for wx_orderShopEarning.
                string times = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                //商品收货后售后时间
                string sqlStrAgain = string.Format(@"select DS_ORDERLIST.ID,ORDER_ID,SHANGPIN_ID,DS_ORDERLIST.SHOP_ID from DS_ORDERLIST,DS_SHANGPIN where DS_ORDERLIST.SHANGPIN_ID=DS_SHANGPIN.ID and (to_date('{0}','yyyy-MM-dd HH24:MI:ss')-DS_ORDERLIST.TIMECOMPLETE)>DS_SHANGPIN.REFUNDAPPLY and DS_ORDERLIST.FLAGSTATE ='3'", times);

                // Oracle date subtraction yields days including fractions. With REFUNDAPPLY 7, a
                // line completed 7.5 days ago matches but one completed exactly 7 days ago does
                // not.
                DataTable dt = DBHelper.ExecuteSelectCommand(sqlStrAgain);

                bool res = false;
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    try
                    {
                        sqlStrAgain = string.Format(@"update DS_ORDERLIST set FLAGAFTER='4',FLAGSTATE='4' where ID='{0}' and ORDER_ID='{1}' and SHANGPIN_ID='{2}'", dt.Rows[i]["ID"].ToString(), dt.Rows[i]["ORDER_ID"].ToString(), dt.Rows[i]["SHANGPIN_ID"].ToString());

                        // Each line is updated on its own, so a failure affects only that line and
                        // is recorded under its ORDER_ID.
                        res = DBHelper.ExecuteNonQuery(sqlStrAgain);
                        if (!res)
                        {
                            setError("DS", "ORDER_ID_" + dt.Rows[i]["ORDER_ID"].ToString(), "wx_orderRefundApplyClose", "售后关闭，sql运行失败", sqlStrAgain);
                            WriteLog.AddErrorLog("WxPayManager-wx_orderRefundApplyClose", sqlStrAgain);
                        }
                    }
                    catch (Exception)
                    {
                        WriteLog.AddErrorLog("WxPayManager-wx_orderRefundApplyClose", sqlStrAgain);
                    }
                }
                //订单商品售后结束后的售后时间
                sqlStrAgain = string.Format(@"select DS_ORDERLIST.ID,ORDER_ID,SHANGPIN_ID,DS_ORDERLIST.SHOP_ID from DS_ORDERLIST,DS_SHANGPIN where DS_ORDERLIST.SHANGPIN_ID=DS_SHANGPIN.ID and (to_date('{0}','yyyy-MM-dd HH24:MI:ss')-DS_ORDERLIST.TIMEEND)>DS_SHANGPIN.REFUNDAPPLY and DS_ORDERLIST.FLAGSTATE in ('6','7','8','9','10','11','12')", times);

                // Lines that ended a refund, return or exchange are measured from TIMEEND instead.
                // Their FLAGSTATE is kept and only FLAGAFTER is closed.
                dt = DBHelper.ExecuteSelectCommand(sqlStrAgain);

                res = false;
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    try
                    {
                        sqlStrAgain = string.Format(@"update DS_ORDERLIST set FLAGAFTER='4' where ID='{0}' and ORDER_ID='{1}' and SHANGPIN_ID='{2}'", dt.Rows[i]["ID"].ToString(), dt.Rows[i]["ORDER_ID"].ToString(), dt.Rows[i]["SHANGPIN_ID"].ToString());

                        res = DBHelper.ExecuteNonQuery(sqlStrAgain);
                        if (!res)
                        {
                            setError("DS", "ORDER_ID_" + dt.Rows[i]["ORDER_ID"].ToString(), "wx_orderRefundApplyClose", "售后关闭，sql运行失败", sqlStrAgain);
                            WriteLog.AddErrorLog("WxPayManager-wx_orderRefundApplyClose", sqlStrAgain);
                        }
                    }
                    catch (Exception)
                    {
                        WriteLog.AddErrorLog("WxPayManager-wx_orderRefundApplyClose", sqlStrAgain);
                    }
                }
                //订单售后更改
                sqlStrAgain = string.Format(@"select ID,ALLPRICE,REFUNDFEE from DS_ORDER where FLAGAFTER='0' and FLAGORDER in ('3','6')");

                // Only orders whose FLAGAFTER is still '0' and whose FLAGORDER is '3' or '6' are
                // candidates for closing at order level.
                DataTable dtOrder = DBHelper.ExecuteSelectCommand(sqlStrAgain);
                StringBuilder sbOrderIds = new StringBuilder();
                for (int j = 0; j < dtOrder.Rows.Count; j++)
                {
                    sbOrderIds.Append(dtOrder.Rows[j]["ID"].ToString() + ",");
                }
                // The IDs are comma-joined for the IN list. An empty string means there are no
                // candidate orders and skips the rest.
                string orderIds = sbOrderIds.ToString().TrimEnd(',');

                if (!string.IsNullOrEmpty(orderIds))
                {
                    sqlStrAgain = string.Format(@"select ID,ORDER_ID,FLAGAFTER from DS_ORDERLIST where ORDER_ID in ({0})", orderIds);

                    dt = DBHelper.ExecuteSelectCommand(sqlStrAgain);
                    //存储每个订单商品数量
                    DataTable dtSpecie = dt.DefaultView.ToTable(true, "ORDER_ID");

                    // dtSpecie holds one row per distinct ORDER_ID from the line query. For each
                    // one, resAll counts its lines and resTrue counts those with FLAGAFTER '4'. An
                    // order with three lines, two of them closed, gives 3 and 2 and stays open.
                    int resAll = 0;
                    int resTrue = 0;
                    for (int i = 0; i < dtSpecie.Rows.Count; i++)
                    {
                        try
                        {
                            string orderIdAgain = dtSpecie.Rows[i]["ORDER_ID"].ToString();
                            resAll = dt.Select(string.Format(@"ORDER_ID='{0}'", orderIdAgain)).Length;
                            resTrue = dt.Select(string.Format(@"ORDER_ID='{0}' and FLAGAFTER='4'", orderIdAgain)).Length;
                            // resAll != 0 prevents closing an order with no lines; dtSpecie lists
                            // only orders that appear in the line query.
                            if (resAll == resTrue && resAll!=0)
                            {
                                sqlStrAgain = string.Format(@"update DS_ORDER set FLAGAFTER='4' where ID='{0}'", orderIdAgain);
                                res = DBHelper.ExecuteNonQuery(sqlStrAgain);
                                if (!res)
                                {
                                    setError("DS", "ORDER_ID_FLAGAFTER_" + orderIdAgain, "wx_orderRefundApplyClose", "售后关闭，sql运行失败", sqlStrAgain);
                                    WriteLog.AddErrorLog("WxPayManager-wx_orderRefundApplyClose", sqlStrAgain);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            WriteLog.AddErrorLog("WxPayManager-wx_orderRefundApplyClose", ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog.AddErrorLog("WxPayManager-wx_orderRefundClose", ex);
            }
        }

        /// <summary>
        /// 自动取消未付款的订单
        /// </summary>
        public void orderNOMoneyCancel()
        {
            try
            {
                // Cancels orders still unpaid (FLAGORDER '0') ORDER_CANCEL_HOUR hours after
                // TIMEORDER. In one batch per order, with no retry, the order gets FLAGORDER '5',
                // TIMECANCEL and FLAGCONFIRM '4', its lines get FLAGSTATE '5', and each line's
                // quantity goes back into stock.
                string timeLimit = DateTime.Now.AddHours(-ORDER_CANCEL_HOUR).ToString("yyyy-MM-dd HH:mm:ss");

                string sqlStrAgainStep = string.Format(@"select ID,USER_ID  from DS_ORDER where FLAGORDER='0' and TIMEORDER<=to_date('{0}','YYYY-MM-DD HH24:MI:SS')", timeLimit);

                DataTable dtOrder = DBHelper.ExecuteSelectCommand(sqlStrAgainStep);

                string orderId = string.Empty;
                string userId = string.Empty;
                List<string> lstSqlAll = new List<string>();
                string allSqlInfo = string.Empty;
                DataTable dtOrderlist;
                int resNum;
                string num;
                for (int i = 0; i < dtOrder.Rows.Count; i++)
                {
                    try
                    {
                        // A fresh list per order, so statements from a failed order are not
                        // carried into the next one.
                        lstSqlAll = new List<string>();
                        userId = dtOrder.Rows[i]["USER_ID"].ToString();
                        orderId = dtOrder.Rows[i]["ID"].ToString();

                        sqlStrAgainStep = string.Format(@"select SHANGPIN_ID,SHANGPIN_NUM from DS_ORDERLIST where ORDER_ID='{0}' ", orderId);

                        dtOrderlist = DBHelper.ExecuteSelectCommand(sqlStrAgainStep);
                        sqlStrAgainStep = string.Format(@"update DS_ORDER set FLAGORDER='5',TIMECANCEL=SYSDATE,FLAGCONFIRM='4' where ID='{0}' and user_id='{1}'", orderId, userId);
                        lstSqlAll.Add(sqlStrAgainStep);
                        sqlStrAgainStep = string.Format(@"update DS_ORDERLIST set FLAGSTATE='5' where ORDER_ID='{0}' and user_id='{1}'", orderId, userId);
                        lstSqlAll.Add(sqlStrAgainStep);
                        //库存还原
                        for (int j = 0; j < dtOrderlist.Rows.Count; j++)
                        {
                            num = dtOrderlist.Rows[j]["SHANGPIN_NUM"].ToString();
                            // Reverses each line's sale: KUCUN rises and SOLDNUM falls by
                            // SHANGPIN_NUM. A line of 3 turns KUCUN 10 into 13 and SOLDNUM 50 into
                            // 47.
                            sqlStrAgainStep = string.Format(@"update DS_SHANGPIN set KUCUN=KUCUN+{1},SOLDNUM=SOLDNUM-{1} where ID='{0}'", dtOrderlist.Rows[j]["SHANGPIN_ID"].ToString(), num);
                            lstSqlAll.Add(sqlStrAgainStep);
                        }

                        if (lstSqlAll.Count > 0)
                        {
                            resNum = DBHelper.ExecuteNonQueryNum(lstSqlAll);
                            if (resNum <= 0)
                            {
                                allSqlInfo = string.Join(";", lstSqlAll);
                                setError("DS", "ORDER_ID_" + orderId, "orderNOMoneyCancel", "售后关闭，sql运行失败", allSqlInfo);
                                WriteLog.AddErrorLog("WxPayManager-orderNOMoneyCancel", orderId + "数据库操作失败,sql:" + allSqlInfo);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        WriteLog.AddErrorLog("WxPayManager-orderNOMoneyCancel", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog.AddErrorLog("WxPayManager-orderNOMoneyCancel", ex);
            }
        }

        /// <summary>  
        /// 自动为已过售后期的订单计算可提现金额，按照“CASH_PERCENT”的比例来加
        /// </summary>  
        public void wx_orderShopEarning()
        {
            try
            {
                // Releases earnings for orders whose after-sale period is closed (FLAGAFTER '4')
                // and not yet settled (FLAGSHOP '0'), joined to the shop's BRANCH row for its
                // percentages. Per order, one batch sets FLAGSHOP '1' so the order is settled only
                // once, writes a DS_WARTER_SHOP ledger row, adds the net amount to the shop's
                // EARNINGCASH, and adds the share to the user whose SHARE_NUMBER matches.
                string sqlStrAgainStep = string.Format(@"select ID,SHOP_ID,USER_ID,ALLPRICE,REFUNDFEE,PLATFORM_MONEY,SHARE_MONEY,SHARE_NUMBER,CASH_PERCENT,SHARE_PERCENT from DS_ORDER a,BRANCH b where FLAGAFTER ='4' and FLAGSHOP='0' and a.SHOP_ID=b.BRANCH_ID");//branch为门店表

                DataTable dtOrder = DBHelper.ExecuteSelectCommand(sqlStrAgainStep);

                string orderIdAgain = string.Empty;
                string shopId = string.Empty;
                string userId = string.Empty;
                decimal cashFee = 0;
                List<string> lstSqlAll = new List<string>();
                string shareId = string.Empty;
                decimal cashFeePlatform = 0;

                for (int i = 0; i < dtOrder.Rows.Count; i++)
                {
                    try
                    {
                        // SHARE_NUMBER identifies the DS_USER whose SHARE_MONEY receives the share
                        // amount.
                        shareId = dtOrder.Rows[i]["SHARE_NUMBER"].ToString();
                        shopId = dtOrder.Rows[i]["SHOP_ID"].ToString();
                        orderIdAgain = dtOrder.Rows[i]["ID"].ToString();
                        userId = dtOrder.Rows[i]["USER_ID"].ToString();
                        // The net amount is what the buyer paid minus refunds: ALLPRICE 100 with
                        // REFUNDFEE 20 gives 80.
                        cashFee = Convert.ToDecimal(dtOrder.Rows[i]["ALLPRICE"]) - Convert.ToDecimal(dtOrder.Rows[i]["REFUNDFEE"]);
                        lstSqlAll = new List<string>();

                        //存储商铺对应的资金流向（可提现金额）
                        cashFeePlatform = cashFee * Convert.ToDecimal(dtOrder.Rows[i]["CASH_PERCENT"]) / 100;
                        // Both cuts are percentages of the net amount. With 80 net, CASH_PERCENT 5
                        // gives PLATFORM_MONEY 4 and SHARE_PERCENT 10 gives SHARE_MONEY 8.
                        decimal cashFeeShare = cashFee * Convert.ToDecimal(dtOrder.Rows[i]["SHARE_PERCENT"]) / 100;
                        sqlStrAgainStep = string.Format(@"update DS_ORDER set FLAGSHOP='1',TIMEAFTER=SYSDATE,PLATFORM_MONEY='{1}',SHARE_MONEY='{2}' where ID='{0}'", orderIdAgain, cashFeePlatform, cashFeeShare);
                        lstSqlAll.Add(sqlStrAgainStep);

                        // Ledger row: EARNINGCASH before and after adding {0}, the other earning
                        // columns copied unchanged, and the sharer's SHARE_MONEY before and after
                        // adding {4}, with NVL treating a missing sharer as 0. It is queued before
                        // the BRANCH and DS_USER updates so that, when the batch runs in order,
                        // its 'before' values predate them.
                        sqlStrAgainStep = @"insert into DS_WARTER_SHOP (EARNING_CASH_BEFORE,EARNING_CASH,EARNING_OWN_BEFORE,EARNING_OWN,EARNING_BEFORE,EARNING,EARNING_CMMSAMT_BEFORE,EARNING_CMMSAMT,FEE,CASH_FEE,SHARE_NUMBER,SHARE_NUMBER_BEFORE,SHARE_NUMBER_AFTER,SHARE_MONEY,PLATFORM_MONEY,USER_ID,SHOP_ID,ORDER_ID,IS_CHANGE,BEIZHU,TIMEWRTE)select C.EARNINGCASH,EARNINGCASH+{0},EARNINGOWN,EARNINGOWN,EARNING,EARNING,EARNINGOWN_CMMSAMT,EARNINGOWN_CMMSAMT,'{1}','{2}','{3}',NVL((select SHARE_MONEY from DS_USER where SHARE_NUMBER='{3}'),0),NVL((select SHARE_MONEY from DS_USER where SHARE_NUMBER='{3}'),0)+'{4}','{4}','{5}','{6}','{7}','{8}','{9}','{10}',SYSDATE from BRANCH C where C.BRANCH_ID='{7}'";
                        sqlStrAgainStep = string.Format(sqlStrAgainStep, cashFee, cashFee, cashFee, shareId, cashFeeShare, cashFeePlatform, userId, shopId, orderIdAgain, "2", "订单已过售后期，可提现金额增加");
                        lstSqlAll.Add(sqlStrAgainStep);

                        // The shop's EARNINGCASH grows by the full net amount; the percentages are
                        // not subtracted from it.
                        sqlStrAgainStep = string.Format(@"update BRANCH set EARNINGCASH=EARNINGCASH+{1} where BRANCH_ID='{0}'", shopId, cashFee);
                        lstSqlAll.Add(sqlStrAgainStep);

                        // If no user has this SHARE_NUMBER, the update matches no row, but the
                        // share amount is still stored on the order and in the ledger.
                        sqlStrAgainStep = string.Format(@"update DS_USER set SHARE_MONEY=SHARE_MONEY+{1} where SHARE_NUMBER='{0}'", shareId, cashFeeShare);
                        lstSqlAll.Add(sqlStrAgainStep);

                        // No retry here: a failed batch is only logged with the joined statements.
                        int resNum = DBHelper.ExecuteNonQueryNum(lstSqlAll);
                        if (resNum <= 0)
                        {
                            string sqlAllInfo = string.Join(";", lstSqlAll);
                            setError("DS", "ORDER" + orderIdAgain, "wx_orderShopEarning", "店铺可提现金额失败", sqlAllInfo);
                            WriteLog.AddErrorLog("WxPayManager-wx_orderShopEarning", "sql语句出错-----sqlStr:" + sqlAllInfo);
                        }
                    }
                    catch (Exception ex)
                    {
                        WriteLog.AddErrorLog("WxPayManager-wx_orderRefundClose", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog.AddErrorLog("WxPayManager-wx_orderRefundClose", ex);
            }
        }

        /// <summary>
        /// 发货后一段时间未确认收货的订单，自动进行收货流程
        /// </summary>
        public void Order_UserConfirm()
        {
            try
            {
                // Confirms receipt for orders shipped (FLAGORDER '2') at least
                // ORDER_USER_CONFIRM_DAY days ago by TIMEFAHUO. An order is confirmed only if none
                // of its lines is in FLAGSTATE '0', '1' or '2'. Then a default evaluation is added
                // per line, the order gets FLAGORDER '3' and TIMECOMPLETE, and its lines get
                // TIMECOMPLETE.
                string timeLimit = System.DateTime.Now.AddDays(-ORDER_USER_CONFIRM_DAY).ToString("yyyy-MM-dd HH:mm:ss");

                string sqlStrAgainStep = string.Format(@"select ID,USER_ID,SHOP_ID  from DS_ORDER where FLAGORDER='2' and TIMEFAHUO<=to_date('{0}','YYYY-MM-DD HH24:MI:SS')", timeLimit);

                DataTable dtOrder = DBHelper.ExecuteSelectCommand(sqlStrAgainStep);

                string orderId = string.Empty;
                string userId = string.Empty;
                List<string> lstSqlAll = new List<string>();
                string flagState = string.Empty;
                string spId = string.Empty;
                StringBuilder sbOrderIds = new StringBuilder();
                string shopId = string.Empty;
                for (int i = 0; i < dtOrder.Rows.Count; i++)
                {
                    sbOrderIds.Append(dtOrder.Rows[i]["ID"].ToString() + ",");
                }
                string orderIds = sbOrderIds.ToString().TrimEnd(',');

                //获取超时订单对应的商品列表
                if (string.IsNullOrEmpty(orderIds))
                {
                    // With no overdue orders the method returns before building an empty IN list.
                    return;
                }
                sqlStrAgainStep = string.Format(@"select SHANGPIN_ID,ORDER_ID,FLAGSTATE,SHANGPIN_NUM from DS_ORDERLIST where ORDER_ID in ({0})", orderIds);

                // All lines of all overdue orders are loaded with one query and filtered per order
                // with DataTable.Select.
                DataTable dtOrderlist = DBHelper.ExecuteSelectCommand(sqlStrAgainStep);
                bool notReceived = true;
                StringBuilder sbSqlInfo = new StringBuilder();
                for (int i = 0; i < dtOrder.Rows.Count; i++)
                {
                    try
                    {
                        // The shared list and log text are reset per order, so statements queued
                        // for an order that is then skipped are discarded.
                        lstSqlAll.Clear();
                        sbSqlInfo.Clear();
                        userId = dtOrder.Rows[i]["USER_ID"].ToString();
                        orderId = dtOrder.Rows[i]["ID"].ToString();
                        shopId = dtOrder.Rows[i]["SHOP_ID"].ToString();

                        // An order with no lines is logged and skipped, never confirmed.
                        DataRow[] dataArray = dtOrderlist.Select(string.Format(@"ORDER_ID='{0}'", orderId));
                        if (dataArray.Length <= 0)
                        {
                            WriteLog.AddErrorLog("WxPayManager-Order_UserConfirm", orderId + ":该订单没有订单商品，请核查");
                            continue;
                        }

                        for (int j = 0; j < dataArray.Length; j++)
                        {
                            flagState = dataArray[j]["FLAGSTATE"].ToString();
                            // One line in state '0', '1' or '2' stops the scan. notReceived stays
                            // true and the whole order is skipped, even if evaluations were queued
                            // for earlier lines.
                            notReceived = flagState == "0" || flagState == "1" || flagState == "2";
                            if (notReceived)
                            {
                                break;
                            }
                            spId = dataArray[j]["SHANGPIN_ID"].ToString();
                            //添加商家系统默认评价
                            sqlStrAgainStep = string.Format(@"insert into DS_EVALUATE (ID,USER_ID,SHANGPIN_ID,FLAG,ORDER_ID,SHOP_ID,TIMECREATE) select max(ID)+1,'{0}','{1}','{2}','{3}','{4}',SYSDATE from DS_EVALUATE", userId, spId, "0", orderId, shopId);
                            lstSqlAll.Add(sqlStrAgainStep);
                            sbSqlInfo.Append(sqlStrAgainStep + ";");
                        }
                        if (notReceived)
                        {
                            continue;
                        }

                        // Only TIMECOMPLETE is set on the lines, not their FLAGSTATE.
                        // wx_orderRefundApplyClose measures lines in state '3' from this time.
                        sqlStrAgainStep = string.Format(@"update DS_ORDER set FLAGORDER='3',TIMECOMPLETE=SYSDATE where ID='{0}' and USER_ID='{1}'", orderId, userId);
                        lstSqlAll.Add(sqlStrAgainStep);
                        sbSqlInfo.Append(";" + sqlStrAgainStep);

                        sqlStrAgainStep = string.Format(@"update DS_ORDERLIST set TIMECOMPLETE=SYSDATE where ORDER_ID='{0}' and USER_ID='{1}'", orderId, userId);
                        lstSqlAll.Add(sqlStrAgainStep);
                        sbSqlInfo.Append(";" + sqlStrAgainStep);

                        int resNum = DBHelper.ExecuteNonQueryNum(lstSqlAll);
                        // Success is also recorded through LogOperation with the joined SQL.
                        // Failure is logged without a retry.
                        if (resNum > 0)
                        {
                            LogOperation.LogOperationSql(userId, "WebServiceDS.asmx-Order_UserConfirm", "智农超市用户-收货-", "DS_ORDER、DS_ORDERLIST", sbSqlInfo.ToString());
                        }
                        else
                        {
                            // The error sign uses the user ID, not the order ID, so setError keeps
                            // one entry a day per user.
                            setError("DS", "ORDER_ID_" + userId, "Order_UserConfirm", "一段时间后，后台用户默认确认收货，sql运行失败", sbSqlInfo.ToString());
                            WriteLog.AddErrorLog("WxPayManager-Order_UserConfirm", orderId + "数据库操作失败,sql:" + sbSqlInfo.ToString());
                        }
                    }
                    catch (Exception ex)
                    {
                        WriteLog.AddErrorLog("WxPayManager-Order_UserConfirm", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog.AddErrorLog("WxPayManager-Order_UserConfirm", ex);
            }
        }

        /// <summary>
        /// 店铺微信提现
        /// </summary>
        public void DS_Cash()
        {
            // Pays approved withdrawals (FLAGAPPROVED '1', FLAGPAYBANK '0', FLAGCASH 'WeChat')
            // through wx_DS_PayBank, which sets FLAGPAYBANK '1' on success so the row is not paid
            // again. There is no try block, so an exception on one row ends the run for the rows
            // after it.
            string sqlStrAgain = string.Format(@"select USERID,TRADENO,PAYMENTNO,BANKNO,TRUENAME,FEE,FLAGPAYMENT,FLAGAPPROVED from DS_BILLCASH where FLAGAPPROVED='1' and FLAGPAYBANK='0' and FLAGCASH='WeChat'");
            DataTable dtBill = DBHelper.ExecuteSelectCommand(sqlStrAgain);

            for (int i = 0; i < dtBill.Rows.Count; i++)
            {
                var userId = dtBill.Rows[i]["USERID"].ToString();
                var openId = dtBill.Rows[i]["BANKNO"].ToString();
                var wxName = dtBill.Rows[i]["TRUENAME"].ToString();
                var flagPayment = dtBill.Rows[i]["FLAGPAYMENT"].ToString();
                // The amount is multiplied by 100 to fen and passed to the gateway as a string.
                var fee = (Convert.ToDecimal(dtBill.Rows[i]["FEE"]) * 100).ToString();
                var tradeno = dtBill.Rows[i]["TRADENO"].ToString();

                // BANKNO is passed as the account number and TRUENAME as the name, with an empty
                // bank code. Failures surface only in the CashApply log written by wx_DS_PayBank.
                wx_DS_PayBank(tradeno, openId, wxName, "", "店铺提现", fee, flagPayment);
                
            }
        }

        /// <summary>
        /// DS预定商品上架
        /// </summary>
        public void DS_ShangPinReserve()
        {
            // Puts reserved products (FLAGSHANGJIA '2') on sale once TIME_SALE has passed. Each
            // product is switched to '1', and a snapshot is inserted into DS_SHANGPIN_EDIT
            // together with its detail rows serialised as JSON.
            string times = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            string sqlStrAgain = string.Format(@"select ID from DS_SHANGPIN where TIME_SALE<=to_date('{0}','YYYY-MM-DD HH24:MI:SS') and FLAGSHANGJIA='2'", times);

            DataTable dtBill = DBHelper.ExecuteSelectCommand(sqlStrAgain);
            string spId = string.Empty;
            string spExist = string.Empty;
            string spDetailInfo = string.Empty;
            DataTable dtBillSave;
            int resNum = 0;

            List<string> lstSql = new List<string>();
            for (int i = 0; i < dtBill.Rows.Count; i++)
            {
                try
                {
                    lstSql.Clear();
                    spId = dtBill.Rows[i]["ID"].ToString();
                    sqlStrAgain = string.Format(@"select KEY,DETAILS,TXT from DS_SHANGPINDETAILS where SHANGPIN_ID='{0}'", spId);
                    dtBillSave = DBHelper.ExecuteSelectCommand(sqlStrAgain);
                    // Json.NET serialises the DataTable as an array with one object per detail
                    // row, holding KEY, DETAILS and TXT.
                    spDetailInfo = Newtonsoft.Json.JsonConvert.SerializeObject(dtBillSave);
                    sqlStrAgain = string.Format(@"select count(*) from DS_SHANGPIN where ID='{0}' and FLAGSHANGJIA='2'", spId);
                    spExist = DBHelper.ExecuteScalar(sqlStrAgain);
                    // Checks that the product is still reserved just before updating, so a product
                    // changed after the first query is skipped.
                    if (!string.IsNullOrEmpty(spExist) && spExist != "0")
                    {
                        sqlStrAgain = string.Format(@"update DS_SHANGPIN set FLAGSHANGJIA='1' where ID='{0}'", spId);
                        lstSql.Add(sqlStrAgain);

                        // When the batch runs in order, the snapshot copies the product row after
                        // the switch to '1'. The JSON is bound through the :DETAILS parameter
                        // instead of being spliced into the text.
                        sqlStrAgain = @"insert into DS_SHANGPIN_EDIT (SHANGPIN_ID,TYPE_HANDLE,USER_ID,IS_CHECK,SHANGPINNAME,GUIGE,FLAGSHANGJIA,PRICE,TYPE_ID,SHOP_ID,IMAGEURL,DETAILS,TIMEWRITE,KUCUN,KUCUNZONG,ZS_STR,WEIGH,TRANPOSTING,VOLUME,TIME_RESERVE_START,TIME_RESERVE_END,TIME_SALE,TIMEUPDATE)select ID,'{1}','{2}',       IS_CHECK,SHANGPINNAME,GUIGE,FLAGSHANGJIA,PRICE,TYPE_ID,SHOP_ID,IMAGEURL,:DETAILS,      SYSDATE,KUCUN,KUCUNZONG,ZS_STR,WEIGH,TRANPOSTING,VOLUME,TIME_RESERVE_START,TIME_RESERVE_END,TIME_SALE,SYSDATE from DS_SHANGPIN where ID={0}";
                        sqlStrAgain = string.Format(sqlStrAgain, spId, "后台将预订商品改为上架商品", "0");
                        lstSql.Add(sqlStrAgain);

                        // The result is read as statements applied: 1 of 2 is logged as one record
                        // failing and 0 as a total failure. There is no retry.
                        resNum = DBHelper.ExecuteNonQueryNum(lstSql, new OracleParameter[] { new OracleParameter("DETAILS", spDetailInfo) });
                        if (resNum == 1)
                        {
                            WriteLog.AddErrorLog("DS_ShangPinReserve", "有一条记录未成功");
                        }
                        else if (resNum == 0)
                        {
                            WriteLog.AddErrorLog("DS_ShangPinReserve", "sql运行失败");
                        }
                    }
                }
                catch (Exception ex)
                {
                    WriteLog.AddErrorLog("DS_ShangPinReserve", ex);
                }
            }
        }

        #region 微信提现
        /// <summary>
        /// Sends one payout through WxPayAPI.PayBank for the account selected by payFlag. When
        /// return_code and result_code are both SUCCESS, it marks the DS_BILLCASH row with this
        /// TRADENO as paid (FLAGPAYBANK '1') with the payment number and fee. Returns false on any
        /// gateway failure or empty reply. Returns true on gateway success even if the database
        /// update then fails, which is only logged.
        /// </summary>
        public bool wx_DS_PayBank(string tranNo, string bankNo, string bankName, string bankCode, string beizhu, string fee,string payFlag)
        {
            List<string> lstSql = new List<string>();
            string sqlStrAgain = string.Empty;

            //微信提现申请
            WxPayAPI.WxPayConfig config = new WxPayAPI.WxPayConfig(payFlag);
            
            DataTable bank = WxPayAPI.PayBank.Run(tranNo, bankNo, bankName, bankCode, beizhu, fee);//银行收款

            // An empty reply is logged with the call arguments and returns false.
            if (bank.Rows.Count > 0)
            {
                string return_code = bank.Rows[0]["return_code"].ToString();
                string return_msg = bank.Rows[0]["return_msg"].ToString();

                if (return_code == "SUCCESS")
                {
                    string result_code = bank.Rows[0]["result_code"].ToString();
                    string err_code = bank.Rows[0]["err_code"].ToString();
                    string err_code_des = bank.Rows[0]["err_code_des"].ToString();

                    if (result_code == "SUCCESS")
                    {
                        //提款成功
                        string partner_trade_no = bank.Rows[0]["payment_no"].ToString();
                        // cmms_amt comes back in fen and is stored in yuan: '150' becomes 1.5.
                        string cmms_amt = (Convert.ToDecimal(bank.Rows[0]["cmms_amt"]) / 100).ToString();
                        //提现成功后存储相应数据在DS_BILLCASH表中

                        sqlStrAgain = string.Format(@"update DS_BILLCASH set STATUS='{0}',CMMSAMT='{1}',REASON='{2}',PAYMENTNO='{3}',FLAGPAYBANK='{5}',TIMESUCCESS=to_date('{6}','YYYY-MM-DD HH24:MI:SS') where TRADENO='{4}'", result_code, cmms_amt, return_msg, partner_trade_no, tranNo, "1", System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        lstSql.Add(sqlStrAgain);
                        if (DBHelper.ExecuteNonQueryNum(lstSql) <= 0)
                        {
                            setError("DS", "TRADENO_" + tranNo, "wx_DS_PayBank", "提现成功，sql运行失败", sqlStrAgain);
                            WriteLog.AddErrorLog("CashApply", "提现成功，sql运行失败，请及时处理：" + sqlStrAgain);
                        }
                    }
                    else
                    {
                        WriteLog.AddErrorLog("CashApply", "------申请提现出错---result_code为FAIL；错误代码：" + err_code + "-----错误信息：" + err_code_des + "---------------参数：" + tranNo + "*****" + bankNo + "*****" + bankName + "*****" + bankCode + "*****" + beizhu + "*****" + fee);
                        return false;
                    }
                }
                else
                {
                    WriteLog.AddErrorLog("CashApply", "------申请提现出错---return_code为FAIL；错误信息：" + return_msg + "---------------参数：" + tranNo + "*****" + bankNo + "*****" + bankName + "*****" + bankCode + "*****" + beizhu + "*****" + fee);
                    return false;
                }
            }
            else
            {
                WriteLog.AddErrorLog("CashApply", "------申请提现出错---结果为空；参数：" + tranNo + "*****" + bankNo + "*****" + bankName + "*****" + bankCode + "*****" + beizhu + "*****" + fee);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Sends one payout to a WeChat user through WxPayAPI.PayWeChat and returns true only when
        /// return_code and result_code are both SUCCESS. It writes nothing to the database and logs
        /// nothing.
        /// </summary>
        public bool wx_DS_PayWeChat(string tranNo, string openId, string wxName, string beizhu, string fee, string payFlag)
        {
            //微信提现申请
            WxPayAPI.WxPayConfig config = new WxPayAPI.WxPayConfig(payFlag);

            DataTable refund = WxPayAPI.PayWeChat.Run(tranNo, openId, wxName, beizhu, fee);

            // An empty reply or a failed return_code also returns false.
            if (refund.Rows.Count > 0)
            {
                string return_code = refund.Rows[0]["return_code"].ToString();
                string return_msg = refund.Rows[0]["return_msg"].ToString();
                if (return_code == "SUCCESS")
                {
                    string result_code = refund.Rows[0]["result_code"].ToString();
                    string err_code = refund.Rows[0]["err_code"].ToString();
                    string err_code_des = refund.Rows[0]["err_code_des"].ToString();
                    return result_code == "SUCCESS";
                }
            }
            return false;
        }
        #endregion

        /// <summary>
        /// 微信充值付款确认
        /// </summary>
        public void wx_orderConfirmZS()
        {
            // Confirms coin top-ups in EL_BILLPAYMENT rows with FLAGCONFIRM '6' by querying WeChat
            // with the merchant number TRADENO. When trade_state is SUCCESS, one batch stores the
            // transaction, credits coins in T_USER, and writes an EL_COINFLOW row and a
            // DS_BILLWATER record. FLAGCONFIRM becomes '1' if the paid amount equals FEE and '2'
            // otherwise. Any other outcome is only logged and the row stays at '6'.
            try
            {
                string sqlStr = string.Format(@"select ID,TRANSACTIONID,TRADENO,FLAGPAYMENT,USER_ID,FEE,COINKINDID,COINNUM,FLAGPAYMENT from EL_BILLPAYMENT where FLAGCONFIRM='6'");

                DataTable dt = DBHelper.ExecuteSelectCommand(sqlStr);
                string userId = string.Empty;
                decimal allPrice = 0;
                string rechargeId = string.Empty;
                string tradeId = string.Empty;
                DataTable dtPayment = new DataTable();
                // The initial value is overwritten by each row's FLAGPAYMENT before it is used.
                string flagPayment = "ZS_wxapp";
                // There is no try inside the loop, so an exception on one row goes to the outer
                // catch and ends the run for all later rows.
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    userId = dt.Rows[i]["USER_ID"].ToString();
                    rechargeId = dt.Rows[i]["ID"].ToString();
                    tradeId = dt.Rows[i]["TRADENO"].ToString();
                    allPrice = Convert.ToDecimal(dt.Rows[i]["FEE"]);
                    string coinNum = dt.Rows[i]["COINNUM"].ToString();
                    string coinKindId = dt.Rows[i]["COINKINDID"].ToString();
                    flagPayment = dt.Rows[i]["FLAGPAYMENT"].ToString();

                    WxPayAPI.WxPayConfig config = new WxPayAPI.WxPayConfig(flagPayment);
                    // Queried by merchant order number with an empty transaction ID, the reverse
                    // of wx_orderConfirm.
                    dtPayment = WxPayAPI.OrderQuery.Run("", tradeId);
                    if (dtPayment.Rows.Count > 0)
                    {
                        if (dtPayment.Rows[0]["return_code"].ToString() == "SUCCESS")//成功
                        {
                            string result_code = dtPayment.Rows[0]["result_code"].ToString();

                            List<string> lstSql = new List<string>();
                            if (result_code == "SUCCESS" && dtPayment.Rows[0]["trade_state"].ToString() == "SUCCESS")
                            {
                                string transaction_id = dtPayment.Rows[0]["transaction_id"].ToString();
                                // total_fee is in fen: '1990' gives 19.90, which is compared with
                                // FEE by decimal value.
                                decimal total_fee = Convert.ToDecimal(dtPayment.Rows[0]["total_fee"]) / 100;
                                string trade_state = dtPayment.Rows[0]["trade_state"].ToString();

                                if (allPrice == total_fee)
                                {
                                    // Matching amount: the row stores the gateway transaction ID
                                    // and FEE, and the user receives the COINNUM recorded with the
                                    // top-up.
                                    sqlStr = string.Format(@"update EL_BILLPAYMENT set TRANSACTIONID='{2}',TOTALFEE='{3}',FLAGCONFIRM='1',TRADE_STATE='{4}',TIMERECEIVE=SYSDATE where TRADENO='{0}' and ID='{1}'", tradeId, rechargeId, transaction_id, allPrice, trade_state);
                                    lstSql.Add(sqlStr);

                                    sqlStr = string.Format(@"update T_USER set USERCOINNUM=USERCOINNUM+{1} where USER_ID='{0}'", userId, coinNum);
                                    lstSql.Add(sqlStr);

                                    sqlStr = @"insert into EL_COINFLOW (USERID,COINKINDID,COINNUM,BEIZHU,DEALTIME) values ('{0}','{1}','{2}','{3}',SYSDATE)";
                                    sqlStr = string.Format(sqlStr, userId, coinKindId, coinNum, "用户充值");
                                    lstSql.Add(sqlStr);

                                    // The DS_BILLWATER ID is max(ID)+1 with ID cast to decimal, so
                                    // the maximum is taken numerically. FLAGTYPE '4' and
                                    // FLAGPLATFORM '2' are written as constants.
                                    sqlStr = @"insert into DS_BILLWATER (ID,FEE,USER_ID,SHOP_ID,TRANSACTIONID,FLAGTYPE,TRADENO,FLAGPAYMENT,BILLPAYMENT_ID,ORDERID,FLAGPLATFORM,BEIZHU,TIMECREATE) select max(cast(ID as decimal))+1,{0},{1},'{2}','{3}','{4}','{5}','{6}','{7}','{8}','{9}','{10}',SYSDATE from DS_BILLWATER";
                                    sqlStr = string.Format(sqlStr, allPrice, userId, "", transaction_id, "4", tradeId, flagPayment, rechargeId, tradeId, "2", "用户充值");
                                    lstSql.Add(sqlStr);

                                    int resNum = DBHelper.ExecuteNonQueryNum(lstSql);
                                    if (resNum <= 0)
                                    {
                                        string sqlAllInfo = string.Join(";", lstSql);
                                        setError("ZS", "TRADENO_" + tradeId, "wx_orderConfirmZS", "查账成功，sql出错", sqlAllInfo);
                                        WriteLog.AddErrorLog("WxPayManager-orderConfirm", dt.Rows[i]["TRADENO"].ToString() + "该商户订单号未能成功对账，sql语句出错，交易金额正确----sqlStr:" + sqlAllInfo);
                                    }
                                }
                                else
                                {
                                    // Amount mismatch: the row is still closed, with FLAGCONFIRM
                                    // '2' and TOTALFEE set to the amount actually paid.
                                    sqlStr = string.Format(@"update EL_BILLPAYMENT set TRANSACTIONID='{2}',TOTALFEE='{3}',FLAGCONFIRM='2',TRADE_STATE='{4}',TIMERECEIVE=SYSDATE where TRADENO='{0}' and ID='{1}'", tradeId, rechargeId, transaction_id, total_fee, trade_state);
                                    lstSql.Add(sqlStr);

                                    //金币兑换相比于金钱兑换的倍数
                                    coinNum = (total_fee * uiMultiple).ToString();
                                    // The coins are recomputed as the amount paid times
                                    // uiMultiple. Paying 19.90 with uiMultiple 100 credits 1990.00
                                    // coins instead of the recorded COINNUM.
                                    sqlStr = string.Format(@"update T_USER set USERCOINNUM=USERCOINNUM+{1} where USER_ID='{0}'", userId, coinNum);
                                    lstSql.Add(sqlStr);

                                    sqlStr = @"insert into EL_COINFLOW (USERID,COINKINDID,COINNUM,BEIZHU,DEALTIME) values ('{0}','{1}','{2}','{3}',SYSDATE)";
                                    sqlStr = string.Format(sqlStr, userId, coinKindId, coinNum, "用户充值,金币数量是实际支付金额的10倍");
                                    lstSql.Add(sqlStr);

                                    sqlStr = @"insert into DS_BILLWATER (ID,FEE,USER_ID,SHOP_ID,TRANSACTIONID,FLAGTYPE,TRADENO,FLAGPAYMENT,BILLPAYMENT_ID,ORDERID,FLAGPLATFORM,BEIZHU,TIMECREATE) select max(cast(ID as decimal))+1,{0},{1},'{2}','{3}','{4}','{5}','{6}','{7}','{8}','{9}','{10}',SYSDATE from DS_BILLWATER";
                                    sqlStr = string.Format(sqlStr, total_fee, userId, "", transaction_id, "4", tradeId, flagPayment, rechargeId, tradeId, "2", "用户充值");
                                    lstSql.Add(sqlStr);

                                    int resNum = DBHelper.ExecuteNonQueryNum(lstSql);
                                    if (resNum <= 0)
                                    {
                                        string sqlAllInfo = string.Join(";", lstSql);
                                        setError("ZS", "TRADENO_" + tradeId, "wx_orderConfirmZS", "查账成功，交易金额与微信查询订单金额不一致，sql出错", sqlAllInfo);
                                        WriteLog.AddErrorLog("WxPayManager-orderConfirm", dt.Rows[i]["TRADENO"].ToString() + "sql语句出错，交易金额正确-----sqlStr:" + sqlAllInfo);
                                    }
                                    else
                                    {
                                        string sqlAllInfo = string.Join(";", lstSql);
                                        // A successful batch is still written as an error entry,
                                        // so every mismatched top-up leaves a row in ALL_ERRORLOG.
                                        setError("ZS", "TRADENO_" + tradeId, "wx_orderConfirmZS", "查账成功，交易金额与微信查询订单金额不一致，sql成功", sqlAllInfo);
                                        WriteLog.AddErrorLog("WxPayManager-orderConfirm", dt.Rows[i]["TRADENO"].ToString() + "交易金额与微信查询订单金额不一致-----sqlStr:" + sqlAllInfo);
                                    }
                                }
                            }
                            else if (result_code == "SUCCESS")
                            {
                                //查账失败
                                setError("ZS", "TRADENO_" + tradeId, "wx_orderConfirmZS", "查账成功,未对账发生退款等，订单状态：" + dtPayment.Rows[0]["trade_state"].ToString(), "");
                                // result_code SUCCESS with another trade_state is only reported.
                                // The row stays at '6' and is queried again on the next run.
                                WriteLog.AddErrorLog("WxPayManager-orderConfirm", "商户号：TRADENO_" + tradeId + "查账成功,未对账发生退款等，订单状态：" + dtPayment.Rows[0]["trade_state"].ToString());
                            }
                            else if (result_code == "FAIL")
                            {
                                //查账失败
                                string err_code = dtPayment.Rows[0]["err_code"].ToString();
                                string err_code_des = dtPayment.Rows[0]["err_code_des"].ToString();
                                setError("ZS", "TRADENO_" + tradeId, "wx_orderConfirmZS", "查账失败,错误代码：" + err_code, err_code_des);
                                WriteLog.AddErrorLog("WxPayManager-orderConfirm", "商户号：TRADENO_" + tradeId + "查账失败错误代码：" + err_code + "----" + err_code_des);
                            }
                        }
                        else
                        {
                            //查账失败
                            string return_msg = dtPayment.Rows[0]["return_msg"].ToString();
                            // This failure is recorded under type 'DS', unlike the 'ZS' type of
                            // the other entries in this method.
                            setError("DS", "TRADENO_" + tradeId, "wx_orderConfirmZS", "查账失败,错误代码：" + return_msg, return_msg);
                            WriteLog.AddErrorLog("WxPayManager-orderConfirm", "商户号：TRADENO_" + tradeId + "查账失败错误代码：" + return_msg);
                        }
                    }
                    allPrice = 0;
                }
            }
            catch (Exception ex)
            {
                WriteLog.AddErrorLog("WxPayManager-orderConfirm", ex);
            }
        }

        public void EL_QuestionDoc()
        {
            // Ends expert assignments left unanswered for 15 days. For each EL_QUESDOC row still
            // at ACCPTEDFLAG '0' whose UPIMGTIME is that old, it sets the row to '3', credits
            // GIVENCOINNUM to the DOCTORID user, and logs the coin flow with kind '15'. It also
            // closes the question (ISOVER '1') when no other expert on it is still at '0'.
            string timeLimit = System.DateTime.Now.AddDays(-15).ToString("yyyy-MM-dd HH:mm:ss");
            string sqlStrAgain = string.Format(@"select QUESTIONID,DOCTORID,ACCPTEDFLAG,GIVENCOINNUM from EL_QUESDOC where ID<>0 and ACCPTEDFLAG='0' and UPIMGTIME<=to_date('{0}','YYYY-MM-DD HH24:MI:SS')", timeLimit);

            DataTable dt = DBHelper.ExecuteSelectCommand(sqlStrAgain);
            List<string> lstSql = new List<string>();
            string questionId;
            string doctorId;
            string givenCoinNum;
            string exitFlag;
            int resNum;
            string sqlAllInfo;
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                questionId = dt.Rows[i]["QUESTIONID"].ToString();
                doctorId = dt.Rows[i]["DOCTORID"].ToString();
                givenCoinNum = dt.Rows[i]["GIVENCOINNUM"].ToString();
                // The count excludes this expert and is taken row by row after earlier rows have
                // been written. With two stale experts on one question, the first sees one other
                // pending and the second sees none and closes the question.
                sqlStrAgain = string.Format(@"select count(1) from EL_QUESDOC where QUESTIONID='{0}' and DOCTORID<>'{1}' and ACCPTEDFLAG='0'", questionId, doctorId);
                exitFlag = DBHelper.ExecuteScalar(sqlStrAgain);
                if (!string.IsNullOrEmpty(exitFlag) && exitFlag == "0")//终止找专家
                {
                    sqlStrAgain = string.Format(@"update EL_QUESLIST set ISOVER='1' where ID='{0}' ", questionId);
                    lstSql.Add(sqlStrAgain);
                }
                // Setting '3' removes the row from the ACCPTEDFLAG '0' selection, so the coins are
                // returned only once.
                sqlStrAgain = string.Format(@"update EL_QUESDOC set ACCPTEDFLAG='3' where QUESTIONID='{0}' and DOCTORID='{1}'", questionId, doctorId);
                lstSql.Add(sqlStrAgain);
                // The returned coins go to the T_USER row whose USER_ID equals DOCTORID.
                sqlStrAgain = string.Format(@"update T_USER set USERCOINNUM=USERCOINNUM+{1} where USER_ID='{0}' ", doctorId, givenCoinNum);
                lstSql.Add(sqlStrAgain);
                sqlStrAgain = @"insert into EL_COINFLOW (USERID,COINKINDID,COINNUM,BEIZHU,DEALTIME) values ('{0}','{1}','{2}','{3}',SYSDATE)";
                sqlStrAgain = string.Format(sqlStrAgain, doctorId, "15", givenCoinNum, doctorId + "专家未及时回答，金币退回");
                lstSql.Add(sqlStrAgain);

                // No try block: an exception ends the run. The list is cleared after each row
                // whether or not the batch succeeded.
                resNum = DBHelper.ExecuteNonQueryNum(lstSql);
                if (resNum <= 0)
                {
                    sqlAllInfo = string.Empty;
                    for (int j = 0; j < lstSql.Count; j++) { sqlAllInfo += lstSql[j] + ";"; }

                    setError("EL", "QUESTIONID_" + questionId, "EL_QuestionDoc", "找专家提问，sql运行失败", sqlAllInfo);
                    WriteLog.AddErrorLog("EL_QuestionDoc", "数据库操作出错：sql语句有：" + sqlAllInfo);
                }
                lstSql.Clear();
            }

        }

        public void EL_QuestionApprove()
        {
            // Approves every question waiting at ISAPPROVED '2' by setting it to '1', one update
            // per question, with failures recorded per question ID.
            string sqlStrAgain = string.Format(@"select ID from EL_QUESLIST where ID<>0 and ISAPPROVED='2' ");

            DataTable dt = DBHelper.ExecuteSelectCommand(sqlStrAgain);
            string questionId;
            bool resBool;
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                questionId = dt.Rows[i]["ID"].ToString();
                sqlStrAgain = string.Format(@"update EL_QUESLIST set ISAPPROVED='1' where ID='{0}'", questionId);

                resBool = DBHelper.ExecuteNonQuery(sqlStrAgain);
                if (!resBool)
                {
                    setError("EL", "QUESTIONID_" + questionId, "EL_QuestionApprove", "审核通过问题，sql出错", sqlStrAgain);
                    WriteLog.AddErrorLog("EL_QuestionApprove", "数据库操作出错：sql语句有：" + sqlStrAgain);
                }
            }
        }

        public void EL_Professor()
        {
            // Sets USERTYPE '1' for every user with more than 5000 points. Users already upgraded
            // are selected and updated again on each run, and this method never lowers the type.
            string sqlStrAgain = string.Format(@"select USER_ID,USERPOINTNUM from T_USER where USERPOINTNUM>5000");

            DataTable dt = DBHelper.ExecuteSelectCommand(sqlStrAgain);
            bool resBool;
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                sqlStrAgain = string.Format(@"update T_USER set USERTYPE='1' where USER_ID='{0}'", dt.Rows[i]["USER_ID"].ToString());

                resBool = DBHelper.ExecuteNonQuery(sqlStrAgain);
                if (!resBool)
                {
                    setError("EL", "USER_ID_" + dt.Rows[i]["USER_ID"].ToString(), "EL_Professor", "自动升级为农业达人，sql运行失败", sqlStrAgain);
                    WriteLog.AddErrorLog("EL_Professor", "--------数据库操作出错：sql语句有：" + sqlStrAgain);
                }
            }
        }

        public void sendCode()
        {
            try
            {
                // Deletes verification codes older than one hour from DS_SENDCODE, DS_SENDCODEPC
                // and T_SENDCODE. Each table is counted first so that the delete runs only when
                // there is something to remove.
                DateTime timeLimit = System.DateTime.Now.AddHours(-1);
                bool resBool = false;
                // The count and the delete share the same cutoff text and conditions, so they
                // cover the same rows.
                string sqlStrAgain = string.Format(@"select count(*) from DS_SENDCODE where ID<>0 and TIMECREATE<=to_date('{0}','YYYY-MM-DD HH24:MI:SS') ", timeLimit.ToString("yyyy-MM-dd HH:mm:ss"));
                string hasNum = DBHelper.ExecuteScalar(sqlStrAgain);
                if (!string.IsNullOrEmpty(hasNum) && hasNum != "0")
                {
                    sqlStrAgain = string.Format(@"delete from DS_SENDCODE where ID<>0 and TIMECREATE<=to_date('{0}','YYYY-MM-DD HH24:MI:SS') ", timeLimit.ToString("yyyy-MM-dd HH:mm:ss"));
                    resBool = DBHelper.ExecuteNonQuery(sqlStrAgain);
                    if (!resBool)
                    {
                        // The error sign carries the cutoff hour, so setError can record a new
                        // entry for each hour's sign.
                        setError("ALL", "sendCode_" + timeLimit.ToString("yyyyMMddHH"), "sendCode", "后台验证码清除程序，sql运行失败", sqlStrAgain);
                        WriteLog.AddErrorLog("WxPayManager-sendCode", "DS_SENDCODE:删除失败，sql：" + sqlStrAgain);
                    }
                }
                hasNum = "";
                sqlStrAgain = string.Format(@"select count(*) from DS_SENDCODEPC where ID<>0 and TIMECREATE<=to_date('{0}','YYYY-MM-DD HH24:MI:SS') ", timeLimit.ToString("yyyy-MM-dd HH:mm:ss"));
                hasNum = DBHelper.ExecuteScalar(sqlStrAgain);
                if (!string.IsNullOrEmpty(hasNum) && hasNum != "0")
                {
                    sqlStrAgain = string.Format(@"delete from DS_SENDCODEPC where ID<>0 and TIMECREATE<=to_date('{0}','YYYY-MM-DD HH24:MI:SS') ", timeLimit.ToString("yyyy-MM-dd HH:mm:ss"));
                    resBool = DBHelper.ExecuteNonQuery(sqlStrAgain);
                    if (!resBool)
                    {
                        setError("ALL", "sendCode_" + timeLimit.ToString("yyyyMMddHH"), "sendCode", "后台验证码清除程序，sql运行失败", sqlStrAgain);
                        WriteLog.AddErrorLog("WxPayManager-sendCode", "DS_SENDCODEPC:删除失败，sql：" + sqlStrAgain);
                    }
                }
                hasNum = "";
                sqlStrAgain = string.Format(@"select count(*) from T_SENDCODE where ID<>0 and TIMECREATE<=to_date('{0}','YYYY-MM-DD HH24:MI:SS') ", timeLimit.ToString("yyyy-MM-dd HH:mm:ss"));
                hasNum = DBHelper.ExecuteScalar(sqlStrAgain);
                if (!string.IsNullOrEmpty(hasNum) && hasNum != "0")
                {
                    sqlStrAgain = string.Format(@"delete from T_SENDCODE where ID<>0 and TIMECREATE<=to_date('{0}','YYYY-MM-DD HH24:MI:SS') ", timeLimit.ToString("yyyy-MM-dd HH:mm:ss"));
                    resBool = DBHelper.ExecuteNonQuery(sqlStrAgain);
                    if (!resBool)
                    {
                        setError("ALL", "sendCode_" + timeLimit.ToString("yyyyMMddHH"), "sendCode", "后台验证码清除程序，sql运行失败", sqlStrAgain);
                        WriteLog.AddErrorLog("WxPayManager-sendCode", "DS_SENDCODEPC:删除失败，sql：" + sqlStrAgain);
                    }
                }
            }
            catch (Exception ex)
            {
                setError("ALL", "sendCode_" + System.DateTime.Now.ToString("yyyyMMddHH"), "sendCode", "后台验证码清除程序Exception错误", ex.ToString());
                WriteLog.AddErrorLog("WxPayManager-sendCode", ex);
            }
        }

        public void CatchImage()
        {
            try
            {
                // Makes video thumbnails for five upload areas, each with its own start date from
                // SettingManager and its own ini key for getImgFfmpeg to update. The first three
                // areas share the 'AddVideo/' and 'SuoLueImg/' folder names under different base
                // paths. A bad date in any setting throws before the remaining areas run.
                SettingManager settingDS = new SettingManager();
                string ffmpeg = settingDS.FfmpegPath;

                string videoPath = settingDS.FileBranchPath;
                string dirImgPath = "SuoLueImg/";
                DateTime timeAgain = Convert.ToDateTime(settingDS.MaxTimeBranch);
                getImgFfmpeg(ffmpeg, videoPath, "AddVideo/", dirImgPath, timeAgain, "MaxTimeBranch");

                videoPath = settingDS.FileChanpinPath;
                timeAgain = Convert.ToDateTime(settingDS.MaxTimeChanPin);
                getImgFfmpeg(ffmpeg, videoPath, "AddVideo/", dirImgPath, timeAgain, "MaxTimeChanPin");

                videoPath = settingDS.FileAllInfoPath;
                timeAgain = Convert.ToDateTime(settingDS.MaxTimeAllInfo);
                getImgFfmpeg(ffmpeg, videoPath, "AddVideo/", dirImgPath, timeAgain, "MaxTimeAllInfo");

                videoPath = settingDS.FileGardenPath;
                timeAgain = Convert.ToDateTime(settingDS.MaxTimeGarden);
                // The garden and product areas use their own video and thumbnail folder names.
                getImgFfmpeg(ffmpeg, videoPath, "GardenVideo/", "SuoLueImg/", timeAgain, "MaxTimeGarden");

                videoPath = settingDS.FileProductPath;
                timeAgain = Convert.ToDateTime(settingDS.MaxTimeProduct);
                getImgFfmpeg(ffmpeg, videoPath, "ProductVideo/", "ProductSuoLueImg/", timeAgain, "MaxTimeProduct");
            }
            catch (Exception ex)
            {
                setError("ZS", "CatchImage" + System.DateTime.Now.ToString("yyyyMMddHH"), "sendCode", "缩略图Exception错误", ex.ToString());
                WriteLog.AddErrorLog("缩略图", ex);
            }
        }

        /// <summary>
        /// 格式化视频File文件夹下视频
        /// </summary>
        /// <param name="ffmpeg"></param>
        /// <param name="dir"></param>
        /// <param name="dirImg"></param>
        /// <param name="maxTime"></param>
        /// <param name="flag"></param>
        private void getImg(string ffmpeg, string dir, string dirImg, DateTime maxTime, string flag)
        {
            // Single-folder thumbnail scan. It checks every day from maxTime to now for files in
            // dir named with that day's yyyyMMdd prefix. For each non-jpg file without a thumbnail
            // it starts ffmpeg and writes today's date into the ini key chosen by flag.
            if (!Directory.Exists(dirImg))
            {
                Directory.CreateDirectory(dirImg);
            }
            for (DateTime time = maxTime; time <= System.DateTime.Now; time = time.AddDays(1))
            {
                // The pattern is the day's yyyyMMdd followed by '*', so a file is found only if
                // its name starts with that date.
                string fileName = string.Format(@"{0}*", time.ToString("yyyyMMdd"));
                FileInfo[] fileInfos = GetFileList(dir, fileName);
                foreach (FileInfo fileInfo in fileInfos)
                {
                    // The output name is the source base name with .jpg, appended directly to
                    // dirImg, so dirImg has to end with a path separator.
                    string dirImgFullPath = dirImg + System.IO.Path.GetFileNameWithoutExtension(fileInfo.FullName) + ".jpg";

                    if (!System.IO.File.Exists(dirImgFullPath))
                    {
                        if (System.IO.Path.GetExtension(fileInfo.Name) != ".jpg")//非图片
                        {
                            using (Process video2img = new Process())
                            {
                                string size = "300*300";
                                video2img.StartInfo.FileName = ffmpeg;
                                video2img.StartInfo.UseShellExecute = false;
                                video2img.StartInfo.CreateNoWindow = false;

                                video2img.StartInfo.Arguments = " -i \"" + fileInfo.FullName + "\" -y -f image2 -t 0.9 -s " + size + " \"" + dirImgFullPath + "\"";

                                // Dispose releases only the Process object. ffmpeg keeps running
                                // on its own, so the thumbnail may appear after the method has
                                // moved on, and several conversions can run at once.
                                video2img.Start();
                                video2img.Dispose();

                                // flag values 'Branch', 'Chanpin', 'All' and 'Garden' select the
                                // ini key; any other flag writes nothing.
                                if (System.DateTime.Now >= time)
                                {
                                    if (flag == "Branch")
                                    {
                                        ini.SetValue("Path", "MaxTimeBranch", System.DateTime.Now.ToString("yyyy-MM-dd 00:00:00"));
                                    }
                                    else if (flag == "Chanpin")
                                    {
                                        ini.SetValue("Path", "MaxTimeChanPin", System.DateTime.Now.ToString("yyyy-MM-dd 00:00:00"));
                                    }
                                    else if (flag == "All")
                                    {
                                        ini.SetValue("Path", "MaxTimeAllInfo", System.DateTime.Now.ToString("yyyy-MM-dd 00:00:00"));
                                    }
                                    else if (flag == "Garden")
                                    {
                                        ini.SetValue("Path", "MaxTimeGarden", System.DateTime.Now.ToString("yyyy-MM-dd 00:00:00"));
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        private void getImgFfmpeg(string ffmpeg, string videoPath, string videoDirName, string imgDirName, DateTime maxTime, string timeIni)
        {
            // Scans month folders under videoPath + videoDirName, whose names are read as yyyyMM.
            // For each month not before maxTime, it walks the days from the later of maxTime and
            // the month's first day to the earlier of the month's last day and now. Each file
            // starting with that day's date goes to userFfmpeg with a matching output path under
            // imgDirName. A folder name that is not a number throws and is logged for that folder
            // only.
            DirectoryInfo[] TheFolder = GetDirList(videoPath + videoDirName);
            //遍历文件夹
            for (int i = 0; i < TheFolder.Length; i++)
            {
                try
                {
                    // The folder name is parsed as an integer and compared with maxTime's year
                    // digits followed by its month digits. Folders from that value upward are
                    // scanned.
                    if (Convert.ToInt32(TheFolder[i].Name) >= Convert.ToInt32(maxTime.Year.ToString() + maxTime.Month.ToString()))
                    {
                        string videoDirFulName = videoPath + videoDirName + TheFolder[i].Name;

                        // ParseExact with yyyyMMdd fails for a folder name that is not a year and
                        // month, and the folder's catch logs it.
                        DateTime timeMonthFirstDay = DateTime.ParseExact(TheFolder[i].Name + "01", "yyyyMMdd", System.Globalization.CultureInfo.CurrentCulture);
                        // AddDays(1 - Day) leaves the first of the month unchanged; adding a month
                        // and subtracting a day then gives the month's last day, for example the
                        // 30th of a 30-day month.
                        DateTime timeMonthLastDay = timeMonthFirstDay.AddDays(1 - timeMonthFirstDay.Day).AddMonths(1).AddDays(-1);
                        // Clamps the range so the scan starts at maxTime in its own month and
                        // stops at now in the current month.
                        if (maxTime >= timeMonthFirstDay)
                        {
                            timeMonthFirstDay = maxTime;
                        }
                        if (System.DateTime.Now <= timeMonthLastDay)
                        {
                            timeMonthLastDay = System.DateTime.Now;
                        }

                        for (DateTime time = timeMonthFirstDay; time <= timeMonthLastDay; time = time.AddDays(1))
                        {
                            //遍历符合命名规则的(日期)文件
                            string fileName = string.Format(@"{0}*", time.ToString("yyyyMMdd"));
                            FileInfo[] fileInfos = GetFileList(videoDirFulName, fileName);
                            foreach (FileInfo fileInfo in fileInfos)
                            {
                                // 生成存储图片路径,prodVideoDirName/201708/20170801_060601_m2.mp4-> prodImgDirName/201708/20170801_060601_m2.jpg
                                if (!Directory.Exists(videoPath + imgDirName + TheFolder[i].Name))
                                {
                                    Directory.CreateDirectory(videoPath + imgDirName + TheFolder[i].Name);
                                }
                                string dirImgFullPath = videoPath + imgDirName + TheFolder[i].Name + "/" + System.IO.Path.GetFileNameWithoutExtension(fileInfo.FullName) + ".jpg";

                                userFfmpeg(ffmpeg, fileInfo.FullName, dirImgFullPath, maxTime, timeIni);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    WriteLog.AddErrorLog("getImgFfmpeg", ex);
                }
            }
        }

        private void userFfmpeg(string ffmpeg, string filePath, string dirImgPath, DateTime maxTime, string timeIni)
        {
            // Starts ffmpeg to grab a 300*300 frame only when the thumbnail does not exist yet and
            // the source is not itself a .jpg. It then records today's date at midnight under
            // timeIni.
            if (!System.IO.File.Exists(dirImgPath))
            {
                if (System.IO.Path.GetExtension(filePath) != ".jpg")//非图片
                {
                    using (Process video2img = new Process())
                    {
                        string size = "300*300";
                        video2img.StartInfo.FileName = ffmpeg;
                        video2img.StartInfo.UseShellExecute = false;
                        video2img.StartInfo.CreateNoWindow = false;

                        // -y overwrites the output, -f image2 writes an image file, and -t 0.9
                        // limits the output to 0.9 seconds.
                        video2img.StartInfo.Arguments = " -i \"" + filePath + "\" -y -f image2 -t 0.9 -s " + size + " \"" + dirImgPath + "\"";

                        video2img.Start();
                        video2img.Dispose();

                        // The ini date moves to today whenever a conversion starts at or after
                        // maxTime.
                        if (System.DateTime.Now >= maxTime)
                        {
                            ini.SetValue("Path", timeIni, System.DateTime.Now.ToString("yyyy-MM-dd 00:00:00"));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 将图片剪切为缩略图
        /// </summary>
        public void SetImageCut()
        {
            try
            {
                // Makes 300x300 thumbnails for four image areas. Garden product and refund images
                // sit in yyyyMM month folders and go through getCutImgMonth; shop product and
                // evaluation images go through getCutImg, which scans every subfolder day by day.
                // Each area has its own start date from SettingManager and its own ini key.
                SettingManager settingDS = new SettingManager();
                string productImagePath = settingDS.ImageGardenProductPath;

                string productImagesDir = productImagePath + "ProductImage/";
                string productCutDir = productImagePath + "ProductImageCut/";
                DateTime timeProductImages = Convert.ToDateTime(settingDS.MaxTimeImageGardenProduct);
                getCutImgMonth(productImagesDir, productCutDir, timeProductImages, "MaxTimeImageGardenProduct");


                productImagePath = settingDS.ImageSPPath;

                string spImagesDir = productImagePath + "SP_Images/";
                string spCutDir = productImagePath + "SP_ImagesCut/";
                DateTime timeSPImages = Convert.ToDateTime(settingDS.MaxTimeImageSP);
                getCutImg(spImagesDir, spCutDir, timeSPImages, "MaxTimeImageSP");

                productImagePath = settingDS.ImageRefundPath;

                string refundImagesDir = productImagePath + "SP_Refund/";
                string refundCutDir = productImagePath + "SP_RefundCut/";
                DateTime timeRefundImages = Convert.ToDateTime(settingDS.MaxTimeImageRefund);
                getCutImgMonth(refundImagesDir, refundCutDir, timeRefundImages, "MaxTimeImageRefund");


                productImagePath = settingDS.ImageEvelatePath;
                string evelateImagesDir = productImagePath + "Evaluate/";
                string evelateCutDir = productImagePath + "EvaluateCut/";
                DateTime timeEvelateImages = Convert.ToDateTime(settingDS.MaxTimeImageEvelate);
                getCutImg(evelateImagesDir, evelateCutDir, timeEvelateImages, "MaxTimeImageEvelate");
            }
            catch (Exception ex)
            {
                WriteLog.AddErrorLog("getImgFfmpeg", ex);
            }
        }

        /// <summary>
        /// 将图片剪切为缩略图（按月份目录迁移图片）
        /// </summary>
        /// <param name="imagesDir"></param>
        /// <param name="cutDir"></param>
        /// <param name="maxTime"></param>
        /// <param name="timeIni"></param>
        private void getCutImgMonth(string imagesDir, string cutDir, DateTime maxTime, string timeIni)
        {
            // Same month-folder and day-range logic as getImgFfmpeg, but each thumbnail is made in
            // place with PictureCut.MakeThumbnail. Three nested try blocks confine a failure to
            // one file, one day or one folder. The ini key receives the day being processed, not
            // today.
            DirectoryInfo[] TheFolder = GetDirList(imagesDir);
            //遍历文件夹
            for (int i = 0; i < TheFolder.Length; i++)
            {
                try
                {
                    // Same folder selection rule as getImgFfmpeg.
                    if (Convert.ToInt32(TheFolder[i].Name) >= Convert.ToInt32(maxTime.Year.ToString() + maxTime.Month.ToString()))
                    {
                        string imagesDirFulName = imagesDir + TheFolder[i].Name;

                        DateTime timeMonthFirstDay = DateTime.ParseExact(TheFolder[i].Name + "01", "yyyyMMdd", System.Globalization.CultureInfo.CurrentCulture);
                        DateTime timeMonthLastDay = timeMonthFirstDay.AddDays(1 - timeMonthFirstDay.Day).AddMonths(1).AddDays(-1);
                        if (maxTime >= timeMonthFirstDay)
                        {
                            timeMonthFirstDay = maxTime;
                        }
                        if (System.DateTime.Now <= timeMonthLastDay)
                        {
                            timeMonthLastDay = System.DateTime.Now;
                        }

                        for (DateTime time = timeMonthFirstDay; time <= timeMonthLastDay; time = time.AddDays(1))
                        {
                            try
                            {
                                //遍历符合命名规则的(日期)文件
                                string fileName = string.Format(@"{0}*", time.ToString("yyyyMMdd"));
                                FileInfo[] fileInfos = GetFileList(imagesDirFulName, fileName);
                                foreach (FileInfo fileInfo in fileInfos)
                                {
                                    try
                                    {
                                        // 生成存储图片路径,prodVideoDirName/201708/20170801_060601_m2.mp4-> prodImgDirName/201708/20170801_060601_m2.jpg
                                        if (!Directory.Exists(cutDir + TheFolder[i].Name))
                                        {
                                            Directory.CreateDirectory(cutDir + TheFolder[i].Name);
                                        }
                                        string dirImgFullPath = cutDir + TheFolder[i].Name + "/" + System.IO.Path.GetFileNameWithoutExtension(fileInfo.FullName) + ".jpg";
                                        if (!System.IO.File.Exists(dirImgFullPath))
                                        {
                                            // MakeThumbnail is called with 300 by 300, and an
                                            // existing target file is never regenerated.
                                            PictureCut.MakeThumbnail(fileInfo.FullName, dirImgFullPath, 300, 300);
                                            // When the processed day is not before maxTime, the
                                            // ini value becomes that day at midnight. Within a
                                            // folder it therefore advances with each day that
                                            // produced a new thumbnail.
                                            if (time >= maxTime)
                                            {
                                                ini.SetValue("Path", timeIni, time.ToString("yyyy-MM-dd 00:00:00"));
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        setError("ZS", "getCutImgMonth" + System.DateTime.Now.ToString("yyyyMMddHH"), "getCutImgMonth", "图片缩略图Exception错误", ex.ToString());
                                        WriteLog.AddErrorLog("getCutImgMonth", ex);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                setError("ZS", "getCutImgMonth" + System.DateTime.Now.ToString("yyyyMMddHH"), "getCutImgMonth", "图片缩略图Exception错误", ex.ToString());
                                WriteLog.AddErrorLog("getCutImgMonth", ex);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    setError("ZS", "getCutImgMonth" + System.DateTime.Now.ToString("yyyyMMddHH"), "getCutImgMonth", "图片缩略图Exception错误", ex.ToString());
                    WriteLog.AddErrorLog("getCutImgMonth", ex);
                }
            }
        }

        /// <summary>
        /// 将图片剪切为缩略图，以日期为目录迁移图片
        /// </summary>
        /// <param name="imagesDir"></param>
        /// <param name="cutDir"></param>
        /// <param name="maxTime"></param>
        /// <param name="timeIni"></param>
        private void getCutImg(string imagesDir, string cutDir, DateTime maxTime, string timeIni)
        {
            // For every subfolder, whatever its name, walks all days from maxTime to now. Files
            // whose names start with that day's yyyyMMdd get a thumbnail in a same-named subfolder
            // of cutDir, skipping any that already exist, and the ini key receives the processed
            // day.
            DirectoryInfo[] TheFolder = GetDirList(imagesDir);
            //遍历文件夹
            for (int i = 0; i < TheFolder.Length; i++)
            {
                try
                {
                    string imagesDirFulName = imagesDir + TheFolder[i].Name;

                    // The day loop restarts at maxTime for each folder, so the work grows with the
                    // number of folders times the days since maxTime.
                    for (DateTime time = maxTime; time <= System.DateTime.Now; time = time.AddDays(1))
                    {
                        try
                        {
                            //遍历符合命名规则的(日期)文件
                            string fileName = string.Format(@"{0}*", time.ToString("yyyyMMdd"));
                            FileInfo[] fileInfos = GetFileList(imagesDirFulName, fileName);
                            foreach (FileInfo fileInfo in fileInfos)
                            {
                                try
                                {
                                    // 生成存储图片路径,prodVideoDirName/201708/20170801_060601_m2.mp4-> prodImgDirName/201708/20170801_060601_m2.jpg
                                    if (!Directory.Exists(cutDir + TheFolder[i].Name))
                                    {
                                        Directory.CreateDirectory(cutDir + TheFolder[i].Name);
                                    }
                                    string dirImgFullPath = cutDir + TheFolder[i].Name + "/" + System.IO.Path.GetFileNameWithoutExtension(fileInfo.FullName) + ".jpg";
                                    if (!System.IO.File.Exists(dirImgFullPath))
                                    {
                                        PictureCut.MakeThumbnail(fileInfo.FullName, dirImgFullPath, 300, 300);
                                        if (time >= maxTime)
                                        {
                                            ini.SetValue("Path", timeIni, time.ToString("yyyy-MM-dd 00:00:00"));
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    setError("ZS", "getCutImg" + System.DateTime.Now.ToString("yyyyMMddHH"), "getCutImg", "图片缩略图Exception错误", ex.ToString());
                                    WriteLog.AddErrorLog("getCutImg", ex);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            setError("ZS", "getCutImg" + System.DateTime.Now.ToString("yyyyMMddHH"), "getCutImg", "图片缩略图Exception错误", ex.ToString());
                            WriteLog.AddErrorLog("getCutImg", ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    setError("ZS", "getCutImg" + System.DateTime.Now.ToString("yyyyMMddHH"), "getCutImg", "图片缩略图Exception错误", ex.ToString());
                    WriteLog.AddErrorLog("getCutImg", ex);
                }
            }
        }

        //发送短信
        public void SendSMSNo()
        {
            // Sends queued messages from T_SMSRECODE with SMSFLAG '0'. Numbers failing
            // IsMobilePhone are reported and left queued. For the rest SendSms.sendSms is called;
            // on success the record gets SMSFLAG '1' with TIMESEND and the shop's NUMSMS counter
            // is raised. A failed send leaves SMSFLAG '0', so it is tried again on the next run.
            string sqlStrAgain = string.Empty;
            sqlStrAgain = string.Format(@"select JLH,SMS,SMSRECEIVE,SMSPHONE,SMSFLAG,SMSPARAM,SHOPID,SMSSIGNNAME,SMSTEMPLATE from T_SMSRECODE where SMSFLAG='0'");

            DataTable dt = DBHelper.ExecuteSelectCommand(sqlStrAgain);
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                try
                {
                    string shopID = dt.Rows[i]["SHOPID"].ToString();
                    string jlh = dt.Rows[i]["JLH"].ToString();
                    string smsPhone = dt.Rows[i]["SMSPHONE"].ToString();
                    if (!IsMobilePhone(smsPhone))
                    {
                        setError("ALL", "SendSMSNo" + jlh, "SendSMSNo", "手机号码不是有效", smsPhone);
                        WriteLog.AddErrorLog("WxPayManager-SendSMSNo", smsPhone + "：手机号码无效");
                        continue;
                    }
                    string smsSingName = dt.Rows[i]["SMSSIGNNAME"].ToString();
                    string smsTemplateCode = dt.Rows[i]["SMSTEMPLATE"].ToString();
                    string smsParam = dt.Rows[i]["SMSPARAM"].ToString();
                    // The record's SMSPARAM, sign name and template code are passed unchanged.
                    bool trueFlag = SendSms.sendSms(smsPhone, smsParam, smsSingName, smsTemplateCode);
                    if (trueFlag)
                    {
                        //短信使用计数统计
                        List<string> lstSql = new List<string>();
                        sqlStrAgain = string.Format(@"update T_SMSRECODE set SMSFLAG='1',TIMESEND=SYSDATE where JLH='{0}'", jlh);
                        lstSql.Add(sqlStrAgain);
                        // Counts one sent message against the shop recorded on the SMS row.
                        sqlStrAgain = string.Format(@"update BRANCH set NUMSMS=NUMSMS+1 where BRANCH_ID='{0}'", shopID);
                        lstSql.Add(sqlStrAgain);
                        int resNum = DBHelper.ExecuteNonQueryNum(lstSql);
                        // Two statements are queued, so a result of 1 or less is treated as
                        // failure. The error text contains only the last statement.
                        if (resNum <= 1)
                        {
                            setError("ALL", "SendSMSNo" + jlh, "SendSMSNo", "短信发送成功，sql出错", sqlStrAgain);
                            WriteLog.AddErrorLog("WxPayManager-SendSMSNo", sqlStrAgain + "：短信发送成功，sql出错");
                        }
                    }
                    else
                    {
                        setError("ALL", "SendSMSNo" + jlh, "SendSMSNo", "短信发送失败", smsPhone);
                        WriteLog.AddErrorLog("WxPayManager-SendSMSNo", smsPhone + "：短信发送失败");
                    }
                }
                catch (Exception ex)
                {
                    WriteLog.AddErrorLog("SendSMSNo", ex);
                }
            }
        }

        public void SetShopTranCompany()
        {
            string nowTime = System.DateTime.Now.ToString("yyyy-MM-dd");
            // For shops with DS_FLAG '1' whose TIMESHOP falls on today's date, copies the whole
            // T_TRANCOMPANY list into T_TRANSHOP in ascending TRANCOMPANYPY order. Shops that
            // already have any T_TRANSHOP row are skipped, so repeated runs on the same day insert
            // only once.
            string sqlStrAgain = string.Format(@"select BRANCH_ID from BRANCH where to_char(TIMESHOP,'YYYY-MM-DD')='{0}' and DS_FLAG='1'", nowTime);

            DataTable dt = DBHelper.ExecuteSelectCommand(sqlStrAgain);
            if (dt.Rows.Count > 0)
            {
                sqlStrAgain = @"select TRANCOMPANY,TRANCOMPANYPY from T_TRANCOMPANY order by TRANCOMPANYPY asc";
                DataTable dtCompany = DBHelper.ExecuteSelectCommand(sqlStrAgain);
                string hasItem = string.Empty;
                string shopID = string.Empty;
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    shopID = dt.Rows[i]["BRANCH_ID"].ToString();
                    sqlStrAgain = string.Format(@"select count(1) from T_TRANSHOP where SHOPID='{0}'", shopID);
                    hasItem = DBHelper.ExecuteScalar(sqlStrAgain);
                    // An empty result or '0' means no rows; a single existing row is enough to
                    // skip the shop entirely.
                    if (string.IsNullOrEmpty(hasItem) || hasItem == "0")
                    {
                        List<string> lstSql = new List<string>();
                        for (int j = 0; j < dtCompany.Rows.Count; j++)
                        {
                            // USENUM starts at '0' for every company, and TIMECREATE and
                            // TIMEUPDATE both take the database time.
                            sqlStrAgain = string.Format(@"insert into T_TRANSHOP (SHOPID,USENUM,TRANCOMPANY,TRANCOMPANYPY,TIMECREATE,TIMEUPDATE) values ('{0}','{1}','{2}','{3}',SYSDATE,SYSDATE)", shopID, "0", dtCompany.Rows[j]["TRANCOMPANY"].ToString(), dtCompany.Rows[j]["TRANCOMPANYPY"].ToString());
                            lstSql.Add(sqlStrAgain);
                        }
                        int resNum = DBHelper.ExecuteNonQueryNum(lstSql);
                        if (resNum <= 0)
                        {
                            string sqlAllInfo = string.Join(";", lstSql);
                            setError("DS", "BRANCH_ID_" + shopID, "SetShopTranCompany", "快递公司店铺设置sql运行失败", sqlAllInfo);
                            WriteLog.AddErrorLog("SetShopTranCompany", "sql运行失败，请及时处理：" + sqlAllInfo);
                        }
                    }
                }
            }
        }

        public void RSAKeyDS()
        {
            // Generates a new RSA key pair for every DS_USER row and overwrites PRIVATEKEY and
            // PUBLICKEY, so each run replaces all existing keys. The private key is stored as
            // returned by RSAPrivateKeyXmlToPkcs8 and the public key as returned by
            // RSAPublicKeyDotNet2Java.
            string sqlStrAgain = string.Format(@"select ID,PHONE from DS_USER");
            DataTable dt = DBHelper.ExecuteSelectCommand(sqlStrAgain);
            string userId = string.Empty;
            string privateKeyInfo = string.Empty;
            string publicKeyInfo = string.Empty;
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                try
                {
                    // Keys are generated inside the per-row try, so a failure for one user does
                    // not stop the others.
                    RSAKey key = SecurityManager.RSAGenerateKeysDotNet();
                    privateKeyInfo = SecurityManager.RSAPrivateKeyXmlToPkcs8(key.PrivateKey);
                    publicKeyInfo = SecurityManager.RSAPublicKeyDotNet2Java(key.PublicKey);
                    userId = dt.Rows[i]["ID"].ToString();
                    sqlStrAgain = string.Format(@"update DS_USER set PRIVATEKEY='{0}', PUBLICKEY='{1}' where ID='{2}'", privateKeyInfo, publicKeyInfo, userId);
                    bool trueFlag = DBHelper.ExecuteNonQuery(sqlStrAgain);
                    if (!trueFlag)
                    {
                        setError("DS", "ID" + userId, "RSAKey", "sql出错", "userId:" + userId);
                        WriteLog.AddErrorLog("WxPayManager-RSAKey", userId + ":sql出错");
                    }
                }
                catch (Exception ex) {
                    setError("DS", "ID_" + userId, "RSAKey", "sql出错", "userId:" + userId);
                    WriteLog.AddErrorLog("WxPayManager-RSAKey", ex);
                }
            }
        }
        public void RSAKeyZS()
        {
            // Same key replacement for every T_USER row, keyed by USER_ID. Errors are logged under
            // the same 'DS' type and 'RSAKey' method as RSAKeyDS.
            string sqlStrAgain = string.Format(@"select USER_ID from T_USER");
            DataTable dt = DBHelper.ExecuteSelectCommand(sqlStrAgain);
            string userId = string.Empty;
            string privateKeyInfo = string.Empty;
            string publicKeyInfo = string.Empty;
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                try
                {
                    RSAKey key = SecurityManager.RSAGenerateKeysDotNet();
                    privateKeyInfo = SecurityManager.RSAPrivateKeyXmlToPkcs8(key.PrivateKey);
                    publicKeyInfo = SecurityManager.RSAPublicKeyDotNet2Java(key.PublicKey);
                    userId = dt.Rows[i]["USER_ID"].ToString();
                    sqlStrAgain = string.Format(@"update T_USER set PRIVATEKEY='{0}', PUBLICKEY='{1}' where USER_ID='{2}'", privateKeyInfo, publicKeyInfo, userId);
                    bool trueFlag = DBHelper.ExecuteNonQuery(sqlStrAgain);
                    if (!trueFlag)
                    {
                        setError("DS", "ID" + userId, "RSAKey", "sql出错", "userId:" + userId);
                        WriteLog.AddErrorLog("WxPayManager-RSAKey", userId + ":sql出错");
                    }
                }
                catch (Exception ex)
                {
                    setError("DS", "ID_" + userId, "RSAKey", "sql出错", "userId:" + userId);
                    WriteLog.AddErrorLog("WxPayManager-RSAKey", ex);
                }
            }
        }

        /// <summary>
        /// 密码更新为加盐密码
        /// </summary>
        public void MD5Salt()
        {
            // Replaces PASSWORD in T_USER, DS_USER and T_MANAGER with MD5EncryptSalt of the
            // current value and a fresh 16-character salt per row. Each run hashes whatever is
            // currently stored, so a second run hashes the stored hashes again.
            string sqlStrAgain = string.Format(@"select USER_ID,PASSWORD from T_USER");
            DataTable dt = DBHelper.ExecuteSelectCommand(sqlStrAgain);
            string userId = string.Empty;
            string password = string.Empty;
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                try
                {
                    password = dt.Rows[i]["PASSWORD"].ToString();
                    string PassSalt = SecurityManager.GenerateString(16);//用于MD5加盐的字符串
                    password = SecurityManager.MD5EncryptSalt(password,PassSalt);
                    userId = dt.Rows[i]["USER_ID"].ToString();
                    sqlStrAgain = string.Format(@"update T_USER set PASSWORD='{0}' where USER_ID='{1}'", password, userId);
                    bool trueFlag = DBHelper.ExecuteNonQuery(sqlStrAgain);
                    if (!trueFlag)
                    {
                        setError("DS", "ID" + userId, "DESSalt", "sql出错", "userId:" + userId);
                        WriteLog.AddErrorLog("WxPayManager-RSAKey", userId + ":sql出错");
                    }
                }
                catch (Exception ex)
                {
                    setError("DS", "ID_" + userId, "RSAKey", "sql出错", "userId:" + userId);
                    WriteLog.AddErrorLog("WxPayManager-RSAKey", ex);
                }
            }
            sqlStrAgain = string.Format(@"select ID,PASSWORD from DS_USER");
            dt = DBHelper.ExecuteSelectCommand(sqlStrAgain);
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                try
                {
                    password = dt.Rows[i]["PASSWORD"].ToString();
                    string PassSalt = SecurityManager.GenerateString(16);//用于MD5加盐的字符串
                    password = SecurityManager.MD5EncryptSalt(password, PassSalt);
                    userId = dt.Rows[i]["ID"].ToString();
                    sqlStrAgain = string.Format(@"update DS_USER set PASSWORD='{0}' where ID='{1}'", password, userId);
                    bool trueFlag = DBHelper.ExecuteNonQuery(sqlStrAgain);
                    if (!trueFlag)
                    {
                        setError("DS", "ID" + userId, "DESSalt", "sql出错", "userId:" + userId);
                        WriteLog.AddErrorLog("WxPayManager-RSAKey", userId + ":sql出错");
                    }
                }
                catch (Exception ex)
                {
                    setError("DS", "ID_" + userId, "RSAKey", "sql出错", "userId:" + userId);
                    WriteLog.AddErrorLog("WxPayManager-RSAKey", ex);
                }
            }
            sqlStrAgain = string.Format(@"select USER_ID,PASSWORD from T_MANAGER");
            dt = DBHelper.ExecuteSelectCommand(sqlStrAgain);
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                try
                {
                    password = dt.Rows[i]["PASSWORD"].ToString();
                    string PassSalt = SecurityManager.GenerateString(16);//用于MD5加盐的字符串
                    password = SecurityManager.MD5EncryptSalt(password, PassSalt);
                    userId = dt.Rows[i]["USER_ID"].ToString();
                    sqlStrAgain = string.Format(@"update T_MANAGER set PASSWORD='{0}' where USER_ID='{1}'", password, userId);
                    bool trueFlag = DBHelper.ExecuteNonQuery(sqlStrAgain);
                    if (!trueFlag)
                    {
                        setError("DS", "ID" + userId, "DESSalt", "sql出错", "userId:" + userId);
                        WriteLog.AddErrorLog("WxPayManager-RSAKey", userId + ":sql出错");
                    }
                }
                catch (Exception ex)
                {
                    setError("DS", "ID_" + userId, "RSAKey", "sql出错", "userId:" + userId);
                    WriteLog.AddErrorLog("WxPayManager-RSAKey", ex);
                }
            }
        }

        #region 获取文件

        /// <summary>
        /// 判断电话函数  返回true说明格式正确  false说明格式不正确
        /// </summary>
        /// <param name="input">字符串</param>
        /// <returns></returns>
        private static bool IsMobilePhone(string input)
        {
            // Accepts an optional leading 0 followed by an 11-digit number. Allowed prefixes are
            // 13 with any digit, 15 without 4, 17 with 0, 1, 3, 6, 7 or 8, 18 with any digit, 14
            // with 5 or 7, and 16 with any digit, followed by eight digits. '13800000000' and
            // '013800000000' match; '15400000000' does not.
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("^0?(13[0-9]|15[012356789]|17[013678]|18[0-9]|14[57]|16[0-9])[0-9]{8}$");
            return regex.IsMatch(input);
        }

        private FileInfo[] GetFileList(string dirPath, string file)
        {
            // Creates a missing folder instead of failing, so a new area yields an empty list. The
            // pattern uses DirectoryInfo.GetFiles wildcard matching.
            if (!Directory.Exists(dirPath))
            {
                Directory.CreateDirectory(dirPath);
            }
            DirectoryInfo dirInfo = new DirectoryInfo(dirPath);
            return dirInfo.GetFiles(file);
        }

        private DirectoryInfo[] GetDirList(string dirPath)
        {
            // Same create-if-missing rule; returns only the immediate subfolders.
            if (!Directory.Exists(dirPath))
            {
                Directory.CreateDirectory(dirPath);
            }
            DirectoryInfo dirInfo = new DirectoryInfo(dirPath);
            return dirInfo.GetDirectories();
        }

        #endregion

        /// <summary>
        /// Coins credited per yuan when a top-up's paid amount differs from its recorded fee in
        /// wx_orderConfirmZS. It is public and not readonly, so other code can change it at run
        /// time.
        /// </summary>
        public static int uiMultiple = 100;
        /// <summary>
        /// Days after TIMEFAHUO before Order_UserConfirm confirms receipt.
        /// </summary>
        private static int ORDER_USER_CONFIRM_DAY = 10;
        /// <summary>
        /// Hours after TIMEORDER before orderNOMoneyCancel cancels an unpaid order.
        /// </summary>
        private static int ORDER_CANCEL_HOUR = 24;
        /// <summary>
        /// Minimum age in days of the newest request for wx_orderRefundClose to select it. If this
        /// is smaller than RefundDay, rows selected by the sweep are then rejected by the helpers'
        /// age check.
        /// </summary>
        private static int ORDER_REFUND_DAY = 5;
        /// <summary>
        /// Age in days that wx_orderRefund and wx_orderRefundCloseSystem check against the newest
        /// request's TIMEWRITE.
        /// </summary>
        private const int RefundDay = 5;

        /// <summary>
        /// 记录服务产生的错误
        /// </summary>
        /// <param name="erroType"></param>
        /// <param name="errorSign"></param>
        /// <param name="errorMethod"></param>
        /// <param name="errorMsg"></param>
        /// <param name="errorDetail"></param>
        private void setError(string erroType, string errorSign, string errorMethod, string errorMsg, string errorDetail)
        {
            // Limits ALL_ERRORLOG to one open entry per method and sign per day. An insert happens
            // only if no row with the same ERRORMETHOD and ERRORSIGN and ERRORFLAG '0' was created
            // in the last 24 hours. A payment failing on every run is therefore logged once, then
            // again 24 hours later, or sooner once that entry's ERRORFLAG is no longer '0'. The
            // new row uses bound parameters, so message and detail text may contain quotes.
            string dayTimeCheck = System.DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd HH:mm:ss");
            string sqlStrAgain = string.Format(@"select count(1) from ALL_ERRORLOG where ERRORMETHOD='{0}' and ERRORSIGN='{1}' and ERRORFLAG='0' and TIMECREATE>=to_date('{2}','YYYY-MM-dd HH24:MI:SS')", errorMethod, errorSign, dayTimeCheck);
            string errorNum = Mydb.DBHelper.ExecuteScalar(sqlStrAgain);
            if (string.IsNullOrEmpty(errorNum) || errorNum == "0")//一天判断一次同类的错误
            {
                dayTimeCheck = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                sqlStrAgain = @"insert into ALL_ERRORLOG (ERRORTYPE,ERRORMETHOD,ERRORMSG,ERRORDETAIL,ERRORSIGN,ERRORFLAG,TIMECREATE) values (:ERRORTYPE,:ERRORMETHOD,:ERRORMSG,:ERRORDETAIL,:ERRORSIGN,:ERRORFLAG,to_date(:TIMECREATE,'YYYY-MM-dd HH24:MI:SS'))";
                System.Data.OracleClient.OracleParameter[] sqlParams = new System.Data.OracleClient.OracleParameter[] 
                            {
                                new System.Data.OracleClient.OracleParameter(":ERRORTYPE",erroType),
                                new System.Data.OracleClient.OracleParameter(":ERRORMETHOD",errorMethod),
                                new System.Data.OracleClient.OracleParameter(":ERRORMSG",errorMsg),
                                new System.Data.OracleClient.OracleParameter(":ERRORDETAIL",errorDetail),
                                new System.Data.OracleClient.OracleParameter(":ERRORSIGN",errorSign),
                                new System.Data.OracleClient.OracleParameter(":ERRORFLAG","0"),
                                new System.Data.OracleClient.OracleParameter(":TIMECREATE",dayTimeCheck)
                            };
                Mydb.DBHelper.ExecuteNonQuery(sqlStrAgain, sqlParams);
            }
        }
    }
}
