/*
 * Checks how TunDiagnostics turns a list of findings into the message shown to the user, and that
 * RunAll reports each finding through a log callback. The message tests fix the layout. Blocking
 * findings come first, with their detail and remedy on indented lines. Warnings follow, but only
 * those that carry a remedy. A closing line depends on whether a fallback was used.
 */
using System.Collections.Generic;
using Xunit;

namespace VPNClient.Tests
{
    public class TunDiagnosticsTests
    {
        [Fact]
        public void BuildUserMessage_ListsBlockingThenWarningsWithRemedy()
        {
            var findings = new List<TunDiagnostic>
            {
                new TunDiagnostic { Id = "w1", Title = "Warn with fix", Remedy = "Do X" },
                new TunDiagnostic { Id = "w2", Title = "Warn without fix" },
                new TunDiagnostic { Id = "b1", IsBlocking = true, Title = "No driver", Detail = "Missing wintun", Remedy = "Install it" },
            };
            // True here means a fallback was used, which selects the closing line about the system
            // proxy mode.
            string msg = TunDiagnostics.BuildUserMessage(findings, true);

            Assert.StartsWith("The TUN mode could not be started:", msg);
            Assert.Contains("• No driver", msg);
            Assert.Contains("  Missing wintun", msg);
            Assert.Contains("  → Install it", msg);
            Assert.Contains("• Warn with fix → Do X", msg);
            Assert.DoesNotContain("Warn without fix", msg);
            // The blocking finding is last in the input, so this check shows that the message
            // orders findings by severity, not by input order.
            Assert.True(msg.IndexOf("No driver") < msg.IndexOf("Warn with fix"));
            Assert.Contains("The system proxy mode was used instead", msg);
        }

        [Fact]
        public void RunAll_WithoutCoreDirectory_LogsOneLinePerFinding()
        {
            var lines = new List<string>();
            // An empty core directory path must produce a blocking core-dir finding, and the
            // callback must run once per finding.
            var findings = TunDiagnostics.RunAll("", lines.Add);
            Assert.Contains(findings, f => f.Id == "core-dir" && f.IsBlocking);
            Assert.Equal(findings.Count, lines.Count);
        }

        [Fact]
        public void BuildUserMessage_NoBlockingAndNoFallback()
        {
            string msg = TunDiagnostics.BuildUserMessage(new List<TunDiagnostic>(), false);

            Assert.Contains("no blocking problem was found", msg);
            Assert.DoesNotContain("Points to check", msg);
            Assert.Contains("No fallback was possible", msg);
        }
    }
}
