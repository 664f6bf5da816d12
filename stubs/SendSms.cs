// Stand-in for the SMS gateway: a message it would accept (with a sign name and a template) is
// written to sms-outbox.txt beside the program instead of being sent.
using System;
using System.IO;

namespace ZHWYKJ.Tool
{
    public static class SendSms
    {
        public static bool sendSms(string phone, string param, string signName, string templateCode)
        {
            if (string.IsNullOrEmpty(signName) || string.IsNullOrEmpty(templateCode))
            {
                return false;
            }
            File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sms-outbox.txt"), string.Join("\t", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), phone, signName, templateCode, param) + Environment.NewLine);
            return true;
        }
    }
}
