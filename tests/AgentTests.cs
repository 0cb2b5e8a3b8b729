/*
 * xUnit tests that run the agents through the stub Exchange host and check the messages they leave
 * and the notices they submit. Host.Run turns a message string into a mail item, raises
 * end-of-data on a new agent, and returns the rewritten message. The Telnora tests seed the
 * licensee's name, key and administrator address under HKLM and clear the per-user key, where the
 * tests keep directory and notice state, before each test.
 */
using System.IO;
using System.Text;
using Caretaker.Net20;
using CaretakerAgents;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Email;
using Microsoft.Exchange.Data.Transport.Smtp;
using Microsoft.Win32;
using ValbeNor;
using Xunit;

// The Telnora tests share the registry.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Drives an agent as the example host does and returns the message as the agent left it.
    /// </summary>
    static class Host
    {
        /// <summary>
        /// One space after each colon matters: MimeDocument trims leading spaces and WriteTo writes
        /// ": ", so an untouched note comes back byte for byte.
        /// </summary>
        public const string Note = "From: sender@example.org\r\nTo: user@example.com\r\nSubject: Lunch\r\nDate: Mon, 14 Dec 2026 10:00:00 +0000\r\nMessage-ID: <note-0001@example.org>\r\n\r\nShall we meet for lunch at noon tomorrow?\r\n";

        public static string Run(SmtpReceiveAgentFactory factory, SmtpServer server, string message, params string[] recipients)
        {
            // The message is turned into ASCII bytes, so any character outside ASCII would reach
            // the agent as '?'.
            MailItem item = new MailItem(Encoding.ASCII.GetBytes(message), recipients);
            factory.CreateAgent(server).RaiseEndOfData(item);
            using (MemoryStream output = new MemoryStream())
            {
                item.Message.MimeDocument.WriteTo(output);
                return Encoding.ASCII.GetString(output.ToArray());
            }
        }
    }

    public class CaretakerAgentTests
    {
        [Fact]
        public void SpamGetsTheVerdictHeadersAtTheTopAndLosesTheOldOnes()
        {
            // Two stale verdict headers are placed ahead of the GTUBE message's own headers; the
            // agent has to remove both of them.
            string old = "X-Spam-Status: No, Score=0.0 (Required=10.0)\r\n";
            string output = Host.Run(new CaretakerAgentFactory(), new SmtpServer(), old + old + File.ReadAllText("gtube.eml"), "user@example.com");
            string[] lines = output.Split(new string[] { "\r\n" }, System.StringSplitOptions.None);

            // Indexing by line needs each of the three verdict headers on a single line, even
            // though spamd's report comes back folded.
            Assert.StartsWith("X-Spam-Checker-Version: SpamAssassin", lines[0]);
            Assert.StartsWith("X-Spam-Report: ", lines[1]);
            Assert.Contains("GTUBE", lines[1]);
            Assert.Equal("X-Spam-Status: Yes, Score=1000.0 (Required=10.0)", lines[2]);
            // The message's first original header, From, has to follow straight after the three
            // added headers.
            Assert.Equal("From: sender@example.org", lines[3]);
            Assert.DoesNotContain("X-Spam-Status: No", output);
        }

        [Fact]
        public void AnOrdinaryNoteIsNotSpam()
        {
            string output = Host.Run(new CaretakerAgentFactory(), new SmtpServer(), Host.Note, "user@example.com");

            // The leading CRLF shows that X-Spam-Status is not the first header.
            Assert.Contains("\r\nX-Spam-Status: No, Score=", output);
            // The note's own headers and body stay unchanged after the added headers.
            Assert.EndsWith(Host.Note, output);
        }
    }

    public class AntispamClientTests
    {
        [Fact]
        public void ClassifiesThroughSpamdAndRefusesEveryLicence()
        {
            int spamProbability = 0;
            double score = 0;
            string checker = string.Empty, report = string.Empty, status = string.Empty;
            string name = string.Empty, key = string.Empty, mailbox = "user";
            bool notify = false;
            AntispamClient client = new AntispamClient();

            Assert.True(client.ClassifyMessage(File.ReadAllText("gtube.eml"), 60000, ref spamProbability, ref score, ref checker, ref report, ref status));
            Assert.Equal(1000.0, score);
            // The spam probability is the length of the trimmed X-Spam-Level value, so 50 means 50
            // characters.
            Assert.Equal(50, spamProbability);
            // The report keeps spamd's folded lines, each continued with CRLF and a tab.
            Assert.Contains("\r\n\t", report);
            Assert.StartsWith("Yes, score=1000.0", status);
            Assert.False(client.UserHasLicense(ref mailbox, ref name, ref key, ref notify));
            Assert.True(notify);
            // A second Dispose call must not throw.
            client.Dispose();
            client.Dispose();
        }
    }

    public class TelnoraAgentTests
    {
        const string Path = @"SOFTWARE\Telnora\MailDefender\Antispam";

        SmtpServer server = new SmtpServer();

        public TelnoraAgentTests()
        {
            // xUnit builds a new instance for each test, so every test starts with an empty server
            // and no per-user state.
            Registry.CurrentUser.DeleteSubKey(Path, false);
            using (RegistryKey machine = Registry.LocalMachine.CreateSubKey(Path))
            {
                machine.SetValue("LicenseName", "Example Ltd");
                machine.SetValue("LicenseKey", "KEY-0001");
                machine.SetValue("AdministratorEmail", "admin@example.com");
            }
        }

        string Run(params string[] recipients)
        {
            return Host.Run(new TelnoraAgentFactory(), server, Host.Note, recipients);
        }

        [Fact]
        public void ARefusedLicenceLeavesTheMessageAndNotifiesTheAdministratorOnce()
        {
            // With the licence refused, the note comes back exactly as it was sent.
            Assert.Equal(Host.Note, Run("user@example.com"));
            Assert.Single(server.Submitted);
            EmailMessage notice = server.Submitted[0];
            Assert.Equal("admin@example.com", notice.To[0].SmtpAddress);
            Assert.Equal("Telnora: Example Ltd", notice.Subject);
            using (StreamReader body = new StreamReader(notice.Body.GetContentReadStream()))
            {
                Assert.Equal("KEY-0001", body.ReadToEnd());
            }

            // A second refusal straight after the first submits no new notice.
            Run("user@example.com");
            Assert.Single(server.Submitted);
        }

        [Fact]
        public void NoAdministratorEmailNoNotice()
        {
            Registry.LocalMachine.CreateSubKey(Path).DeleteValue("AdministratorEmail");
            Run("user@example.com");
            Assert.Empty(server.Submitted);
        }

        [Fact]
        public void TheDirectoryDecidesWhetherTheLicenceIsChecked()
        {
            // A group without mailNickname leaves the mailbox name empty: no licence check.
            Run("staff@example.com");
            Assert.Empty(server.Submitted);

            Run("staff@example.com", "user@example.com");
            Assert.Single(server.Submitted);

            // A fresh notice time, so the 4-hour limit lets the next notice through.
            Registry.CurrentUser.DeleteSubKey(Path, false);
            Run("nobody@example.com");
            Assert.Equal(2, server.Submitted.Count);
        }

        [Fact]
        public void ADirectoryMarkedDownIsNotAsked()
        {
            using (RegistryKey user = Registry.CurrentUser.CreateSubKey(Path))
            {
                user.SetValue("LdapAvailable", 0);
                // The directory is marked unavailable and was last checked an hour ago, so this
                // run does not ask it.
                user.SetValue("LastLdapCheck", System.DateTime.UtcNow.AddHours(-1).ToString("s"));
            }
            // With the directory not asked, the group recipient still triggers a licence check and
            // a notice, which the same recipient did not do in the directory test.
            Run("staff@example.com");
            Assert.Single(server.Submitted);
        }
    }
}
