/*
 * Tests of the user and maintenance jobs. Each test seeds rows, runs one manager job, and checks
 * the rows it changed or left alone. The fixed values sit on either side of each job's threshold,
 * so an off-by-one in a job fails here.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using ZHWYKJ.Tool;
using Xunit;

namespace WeChartDataService.Tests
{
    public class UserTests : JobTest
    {
        [Fact]
        public void ELQuestionDocReturnsTheCoinsOfQuestionsUnansweredForFifteenDays()
        {
            // Question 1 is 16 days old and passes the fifteen-day limit. Question 2 is 1 day old
            // and must stay open. Only its 20 coins return to user 7.
            Seed("insert into EL_QUESDOC (ID,QUESTIONID,DOCTORID,ACCPTEDFLAG,GIVENCOINNUM,UPIMGTIME) values (1,5,7,'0',20," + Ago(16) + ")",
                "insert into EL_QUESDOC (ID,QUESTIONID,DOCTORID,ACCPTEDFLAG,GIVENCOINNUM,UPIMGTIME) values (2,6,7,'0',30," + Ago(1) + ")",
                "insert into EL_QUESLIST (ID) values (5)",
                "insert into T_USER (USER_ID) values (7)");

            manager.EL_QuestionDoc();

            Assert.Equal("3", Value("select ACCPTEDFLAG from EL_QUESDOC where ID=1"));
            Assert.Equal("0", Value("select ACCPTEDFLAG from EL_QUESDOC where ID=2"));
            Assert.Equal("1", Value("select ISOVER from EL_QUESLIST where ID=5"));
            Assert.Equal("20.00", Value("select USERCOINNUM from T_USER where USER_ID=7"));
            Assert.Equal("15/20.00", Value("select COINKINDID||'/'||COINNUM from EL_COINFLOW where USERID=7"));
        }

        [Fact]
        public void ELQuestionApproveApprovesWaitingQuestions()
        {
            // Only the waiting state "2" turns to "1"; a question already at "0" keeps it.
            Seed("insert into EL_QUESLIST (ID,ISAPPROVED) values (5,'2')", "insert into EL_QUESLIST (ID,ISAPPROVED) values (6,'0')");

            manager.EL_QuestionApprove();

            Assert.Equal("1,0", Value("select WM_CONCAT(ISAPPROVED) from (select ISAPPROVED from EL_QUESLIST order by ID)"));
        }

        [Fact]
        public void ELProfessorMakesUsersOverFiveThousandPointsExperts()
        {
            // The threshold is strict: 5001 qualifies, exactly 5000 does not.
            Seed("insert into T_USER (USER_ID,USERPOINTNUM) values (7,5001)", "insert into T_USER (USER_ID,USERPOINTNUM) values (8,5000)");

            manager.EL_Professor();

            Assert.Equal("7", Value("select WM_CONCAT(USER_ID) from T_USER where USERTYPE='1'"));
        }

        [Fact]
        public void SendCodeDeletesCodesOlderThanAnHourWhateverTheCulture()
        {
            foreach (string table in new[] { "DS_SENDCODE", "DS_SENDCODEPC", "T_SENDCODE" })
            {
                // With Ago counting days as above, 0.05 days is 72 minutes (deleted) and 0.03 days
                // is about 43 minutes (kept).
                Seed("insert into " + table + " (ID,TIMECREATE) values (1," + Ago(0.05) + ")", "insert into " + table + " (ID,TIMECREATE) values (2," + Ago(0.03) + ")");
            }
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // en-US makes date text month-first, so a job that formats or parses times by culture
            // would delete the wrong rows. The finally block restores the culture for later tests.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
            try
            {
                manager.sendCode();
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }

            foreach (string table in new[] { "DS_SENDCODE", "DS_SENDCODEPC", "T_SENDCODE" })
            {
                Assert.Equal("2", Value("select WM_CONCAT(ID) from " + table));
            }
        }

        [Theory]
        [InlineData("RSAKeyDS", "DS_USER", "ID")]
        [InlineData("RSAKeyZS", "T_USER", "USER_ID")]
        public void RSAKeyStoresAPkcs8PrivateKeyAndItsX509PublicKey(string job, string table, string idColumn)
        {
            Seed("insert into " + table + " (" + idColumn + ") values (7)");

            // The job is chosen by name through reflection so one theory covers both key jobs.
            typeof(CalroLix.WxPayManager).GetMethod(job).Invoke(manager, null);

            // PrivateKeyFactory reads PKCS#8 and PublicKeyFactory reads X.509
            // SubjectPublicKeyInfo. Equal modulus and exponent show the two stored keys form one
            // pair.
            RsaPrivateCrtKeyParameters privateKey = (RsaPrivateCrtKeyParameters)PrivateKeyFactory.CreateKey(Convert.FromBase64String(Value("select PRIVATEKEY from " + table))); 
            RsaKeyParameters publicKey = (RsaKeyParameters)PublicKeyFactory.CreateKey(Convert.FromBase64String(Value("select PUBLICKEY from " + table)));
            Assert.Equal(privateKey.Modulus, publicKey.Modulus);
            Assert.Equal(privateKey.PublicExponent, publicKey.Exponent);
        }

        [Fact]
        public void MD5SaltStoresSaltedPasswordsThatTheOldPasswordChecks()
        {
            Seed("insert into T_USER (USER_ID,PASSWORD) values (7,'pw-t')", "insert into DS_USER (ID,PASSWORD) values (7,'pw-ds')", "insert into T_MANAGER (USER_ID,PASSWORD) values (7,'pw-m')");

            manager.MD5Salt();

            foreach (string[] user in new[] { new[] { "T_USER", "pw-t" }, new[] { "DS_USER", "pw-ds" }, new[] { "T_MANAGER", "pw-m" } })
            {
                string stored = Value("select PASSWORD from " + user[0]);
                // The first 16 characters of the stored value are the salt. Hashing the right
                // password with it must reproduce the value, and a wrong one must not.
                string salt = stored.Substring(0, 16);
                Assert.Equal(stored, SecurityManager.MD5EncryptSalt(user[1], salt));
                Assert.NotEqual(stored, SecurityManager.MD5EncryptSalt(user[1] + "x", salt));
            }
        }

        [Fact]
        public void SendSMSNoSendsQueuedMessagesToValidMobilesAndCountsThem()
        {
            // 12345 is not a valid mobile number, so only message 1 is sent. The branch count goes
            // to 1, and the invalid number is logged as an error instead of being written to the
            // outbox.
            Seed("insert into BRANCH (BRANCH_ID) values (3)",
                "insert into T_SMSRECODE (JLH,SHOPID,SMSPHONE,SMSPARAM,SMSSIGNNAME,SMSTEMPLATE) values (1,3,'13800138000','{\"code\":\"1234\"}','智农','SMS_1')",
                "insert into T_SMSRECODE (JLH,SHOPID,SMSPHONE,SMSPARAM,SMSSIGNNAME,SMSTEMPLATE) values (2,3,'12345','{\"code\":\"5678\"}','智农','SMS_1')");

            manager.SendSMSNo();

            Assert.Equal("1", Value("select SMSFLAG from T_SMSRECODE where JLH=1 and TIMESEND is not null"));
            Assert.Equal("0", Value("select SMSFLAG from T_SMSRECODE where JLH=2"));
            Assert.Equal("1", Value("select NUMSMS from BRANCH where BRANCH_ID=3"));
            string outbox = File.ReadAllText(Path.Combine(Dir, "sms-outbox.txt"));
            Assert.Contains("13800138000", outbox);
            Assert.DoesNotContain("12345", outbox);
            Assert.Equal("手机号码不是有效", Errors());
        }
    }
}
