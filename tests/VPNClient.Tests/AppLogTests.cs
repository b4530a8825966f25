using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace VPNClient.Tests
{
    public class AppLogTests
    {
        private static string ReadLog()
        {
            using (var fs = new FileStream(AppLog.LogFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var sr = new StreamReader(fs))
            {
                return sr.ReadToEnd();
            }
        }

        [Fact]
        public void ProtectSecret_MasksUntilForgotten()
        {
            string secret = "pw" + Guid.NewGuid().ToString("N");
            string tag = Guid.NewGuid().ToString("N");

            AppLog.ProtectSecret(secret);
            AppLog.Info("TEST", tag + " login with " + secret);
            AppLog.ForgetSecret(secret);
            AppLog.Info("TEST", tag + " forgotten " + secret);

            string log = ReadLog();
            Assert.Contains(tag + " login with ***", log);
            Assert.Contains(tag + " forgotten " + secret, log);
        }

        [Fact]
        public void Info_FromSeveralThreadsAtOnce_KeepsEveryLine()
        {
            string tag = Guid.NewGuid().ToString("N");
            Parallel.For(0, 400, new ParallelOptions { MaxDegreeOfParallelism = 4 }, i => AppLog.Info("TEST", tag + " line " + i));
            Assert.Equal(400, ReadLog().Split('\n').Count(l => l.Contains(tag + " line ")));
        }

        [Fact]
        public void ProtectSecret_IgnoresValuesShorterThanFour()
        {
            string tag = Guid.NewGuid().ToString("N");
            AppLog.ProtectSecret("abc");
            AppLog.Info("TEST", tag + " abc");
            Assert.Contains(tag + " abc", ReadLog());
        }
    }
}
