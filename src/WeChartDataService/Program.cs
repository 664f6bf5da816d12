/*
 * Runs payment and order upkeep on a fixed cycle, or once on demand. With command-line arguments,
 * it looks up a public WxPayManager method named by the first argument, calls it once with the
 * remaining arguments as strings, and exits. Without arguments, it calls each job in the array in
 * turn. A job that throws is logged under its method name, and the later jobs in that pass still
 * run. After each full pass it sleeps one minute, and it repeats forever.
 */
using System;
using System.Linq;
using System.Threading;
using ZHWYKJ.Tool;

namespace CalroLix
{
    static class Program
    {
        private const int IntervalMilliseconds = 60000;

        static void Main(string[] args)
        {
            WxPayManager manager = new WxPayManager();
            if (args.Length > 0)
            {
                // GetMethod needs the exact public name, and an unknown name gives null, so Invoke
                // throws. The target must take as many string parameters as there are extra
                // arguments, or Invoke throws.
                typeof(WxPayManager).GetMethod(args[0]).Invoke(manager, args.Skip(1).Cast<object>().ToArray());
                return;
            }
            Action[] jobs = { manager.wx_orderConfirm, manager.alipay_orderConfirm, manager.wx_orderRefundConfirm, manager.wx_orderRefundQueryConfirm, manager.wx_orderRefundConfirmALL, manager.wx_orderRefundClose, manager.wx_orderRefundApplyClose, manager.orderNOMoneyCancel, manager.wx_orderShopEarning, manager.Order_UserConfirm, manager.DS_Cash, manager.DS_ShangPinReserve, manager.wx_orderConfirmZS, manager.EL_QuestionDoc, manager.EL_QuestionApprove, manager.EL_Professor, manager.sendCode, manager.CatchImage, manager.SetImageCut, manager.SendSMSNo, manager.SetShopTranCompany };
            while (true)
            {
                foreach (Action job in jobs)
                {
                    try
                    {
                        job();
                    }
                    catch (Exception ex)
                    {
                        WriteLog.AddErrorLog("Program-" + job.Method.Name, ex);
                    }
                }
                // The minute starts only after the last job returns. The time between the starts
                // of two passes is therefore 60 s plus the pass's own run time.
                Thread.Sleep(IntervalMilliseconds);
            }
        }
    }
}
