using System;
using System.Text;
using Microsoft.Exchange.Data.Transport.Email;
using Microsoft.Exchange.Data.Transport.Smtp;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Mime;
using Microsoft.Exchange.Data.Common;
using Microsoft.Win32;
using Caretaker.Net20;
using System.DirectoryServices;
using System.IO;

namespace ValbeNor
{
    /// <summary>
    /// TelnoraTransportAgent is an SMTP transport agent that scans incoming messages and flags messages suspected of being spam.
    /// </summary>
    public class TelnoraTransportAgent : SmtpReceiveAgent
    {
        /// <summary>
        /// Static and overwritten by every agent instance, because the static SendNotification
        /// needs a server to submit through.
        /// </summary>
        public static SmtpServer _server;

        /// <summary>
        /// Constructor for our transport agent
        /// </summary>
        public TelnoraTransportAgent(SmtpServer server)
        {
            _server = server;
            // Hook the event
            OnEndOfData += new EndOfDataEventHandler(TelnoraEndOfDataHandler);
        }

        private void TelnoraEndOfDataHandler(ReceiveMessageEventSource source, EndOfDataEventArgs e)
        {
            int spamProbability = 0;
            double score = 0;
            string version = string.Empty;
            string report = string.Empty;
            string actionKey = string.Empty;
            string mailboxName = string.Empty;
            bool valid = false;

            try
            {
                // if LDAP is available then lookup the user in Active Directory.
                if (LdapAvailable())
                {
                    // We have to loop through all the recipients to find a match for a groupname or username.
                    for (int x = 0; x < e.MailItem.Recipients.Count; x++)
                    {
                        // A recipient with no directory entry still comes back as
                        // "(no-user-or-group)", which is not empty. The loop therefore stops at
                        // the first recipient the lookup answers for, unless a match has no
                        // mailNickname and leaves the value empty.
                        GetMailboxName(e.MailItem.Recipients[x].Address.ToString(), ref mailboxName);
                        if (!string.IsNullOrEmpty(mailboxName))
                        {
                            // we found a valid match.
                            valid = true;
                            break;
                        }
                    }
                }
                else {
                    // Active Directory is unavailable.
                    valid = true;
                    // This placeholder becomes the mailbox name passed to UserHasLicense when the
                    // directory is marked unavailable.
                    mailboxName = "(no-ldap-available)";
                }

                // If the mailboxname is not null or empty then we can proceed.
                if (valid)
                {
                    // If we have a matching mailbox
                    using (MemoryStream strm = new MemoryStream())
                    {
                        // Copy the stream of the original message into a memory stream.
                        e.MailItem.Message.MimeDocument.WriteTo(strm);
                        strm.Flush();
                        // The stream has to be rewound after WriteTo, otherwise ReadToEnd starts
                        // at the end and returns an empty string.
                        strm.Position = 0;
                        // Now we can take that memory stream and convert it into a string.
                        StreamReader reader = new StreamReader(strm);
                        string message = reader.ReadToEnd();

                        using (AntispamClient client = new AntispamClient()) {
                            string name = string.Empty;
                            string key = string.Empty;
                            bool notify = false;

                            // Check the license key.
                            if (client.ValidLicense(ref name, ref key, ref notify) && client.UserHasLicense(ref mailboxName, ref name, ref key, ref notify) && client.ClassifyMessage(message, 240000, ref spamProbability, ref score, ref version, ref report, ref actionKey))
                            {
                                MimeDocument doc = e.MailItem.Message.MimeDocument;
                                HeaderList headers = doc.RootPart.Headers;

                                // Remove any pre-existing Telnora headers.
                                Header oldChecker = headers.FindFirst("X-Spam-Checker-Version");
                                Header oldReport = headers.FindFirst("X-Spam-Report");
                                Header oldStatus = headers.FindFirst("X-Spam-Status");
                                Header oldSCL = headers.FindFirst("X-MS-Exchange-Organization-SCL");
                                while (oldChecker != null)
                                {
                                    oldChecker.RemoveFromParent();
                                    oldChecker = headers.FindFirst("X-Spam-Checker-Version");
                                }
                                while (oldReport != null)
                                {
                                    oldReport.RemoveFromParent();
                                    oldReport = headers.FindFirst("X-Spam-Report");
                                }
                                while (oldStatus != null)
                                {
                                    oldStatus.RemoveFromParent();
                                    oldStatus = headers.FindFirst("X-Spam-Status");
                                }
                                while (oldSCL != null)
                                {
                                    oldSCL.RemoveFromParent();
                                    oldSCL = headers.FindFirst("X-MS-Exchange-Organization-SCL");
                                }

                                // Captured after the old headers are removed, so every insert
                                // below lands above the original first header. For a spam score
                                // the final order is SCL, Checker-Version, Report, Status, then
                                // the original headers.
                                MimeNode firstHeader = headers.FirstChild;
                                TextHeader clsVersion = new TextHeader("X-Spam-Checker-Version", version);
                                // Removes CRLF-plus-tab folding so the report is stored as a
                                // single-line header value.
                                report = report.Replace("\r\n\t", "");
                                TextHeader clsReport = new TextHeader("X-Spam-Report", report);

                                string status = string.Empty;
                                // The threshold is fixed at 10 and compared before rounding. A
                                // score of 9.96 is therefore "No" yet prints as "Score=10.0
                                // (Required=10.0)".
                                if (score < 10)
                                {
                                    status = string.Format("{0}, Score={1:0.0} (Required={2:0.0})", "No", score, 10);
                                }
                                else {
                                    status = string.Format("{0}, Score={1:0.0} (Required={2:0.0})", "Yes", score, 10);

                                    // Setting the SCL to 9 will turn on the option for the Outlook client "Move suspect mail to Junk folder".
                                    TextHeader spamSCL = new TextHeader("X-MS-Exchange-Organization-SCL", "9");
                                    headers.InsertBefore(spamSCL, firstHeader);

                                    // Add the subject line marker of [Telnora] if the value exists in the registry and the value is not zero.
                                    RegistryKey regkey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Telnora\MailDefender\Antispam\", false);
                                    if (regkey != null)
                                    {
                                        // The value is read as an int, and any non-zero value
                                        // turns on the subject tag.
                                        int val = (int)regkey.GetValue("ExchModifySubject", 0);
                                        if (val != 0)
                                        {
                                            // The tag is prepended on every spam pass, so a
                                            // message scanned twice gets it twice.
                                            e.MailItem.Message.Subject = "[Telnora] " + e.MailItem.Message.Subject;
                                        }
                                        regkey.Close();
                                    }
                                }
                                TextHeader clsStatus = new TextHeader("X-Spam-Status", status);

                                // Add the Telnora headers at the top of the header list.
                                headers.InsertBefore(clsVersion, firstHeader);
                                headers.InsertBefore(clsReport, firstHeader);
                                headers.InsertBefore(clsStatus, firstHeader);
                            }
                            // Notify the admin if the user license was invalid.
                            if (notify)
                            {
                                SendNotification(name, key);
                            }
                        }
                    }
                }
            }
            catch (Exception) {
            }
        }

        /// <summary>
        /// SendNotification sends a message to our administrator about expired or invalid license keys.
        /// The time of the last notification is kept under HKEY_CURRENT_USER and the administrator address
        /// is read from HKEY_LOCAL_MACHINE, both at SOFTWARE\Telnora\MailDefender\Antispam.
        /// </summary>
        /// <param name="subject">The subject of our notification message</param>
        /// <param name="body">The body of our notification message</param>
        /// <returns>True/False denoting whether the notification message was sucessfully added to Exchanges pickup queue.</returns>
        private static bool SendNotification(string subject, string body)
        {
            bool value = false;
            bool notify = true;
            DateTime earlier, now = DateTime.UtcNow;
            RegistryKey regkey = null;
            try {
                // Determine whether we should notify our customers of a problem with their license.
                regkey = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Telnora\MailDefender\Antispam\");
                if (regkey != null)
                {
                    string regDate = regkey.GetValue("LastNotificationUtc", "").ToString();
                    // The round-trip "s" pattern and invariant culture must match the format
                    // written below, or the stored time never parses and the 4-hour limit is
                    // ignored.
                    if (!string.IsNullOrEmpty(regDate) && DateTime.TryParseExact(regDate, "s", new System.Globalization.CultureInfo(""), System.Globalization.DateTimeStyles.AdjustToUniversal, out earlier))
                    {
                        // Has it been at least 4 hours since the last notification was sent?
                        if (now.Subtract(earlier).TotalHours < 4.0)
                        {
                            notify = false;
                            // A suppressed notice still counts as success for the return value.
                            value = true;
                        }
                    }

                    // Pick up our subject and body from registry and send it out.
                    if (notify)
                    {
                        string userEmail = string.Empty;
                        using (RegistryKey regkeyLm = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Telnora\MailDefender\Antispam\", false))
                        {
                            if (regkeyLm != null)
                            {
                                userEmail = regkeyLm.GetValue("AdministratorEmail", "").ToString();
                            }
                        }

                        if (!string.IsNullOrEmpty(userEmail))
                        {
                            EmailMessage message = EmailMessage.Create(Microsoft.Exchange.Data.Transport.Email.BodyFormat.Text);
                            message.To.Add(new EmailRecipient("Telnora Mail Defender", userEmail));
                            // The administrator is both sender and recipient of the notice.
                            message.From = new EmailRecipient("Telnora Mail Defender", userEmail);
                            message.Subject = "Telnora: " + subject;
                            message.Importance = Importance.High;
                            StreamWriter writer = new StreamWriter(message.Body.GetContentWriteStream());
                            writer.Write(body);
                            writer.Flush();
                            writer.Close();
                            _server.SubmitMessage(message);

                            // Update our registry time notification.
                            regkey.SetValue("LastNotificationUtc", now.ToString("s"));
                            value = true;
                        }
                    }

                    // Close the registry key.
                    regkey.Close();
                }
            }
            catch (Exception) {
            }
            finally {
                // Also close the key when building or submitting the notice throws.
                if (regkey != null)
                {
                    regkey.Close();
                }
            }
            return value;
        }

        /// <summary>
        /// GetMailboxName uses LDAP query to determine if the message recipient is a valid user or group.
        /// Our license feature from the commercial product is only available for users and groups.
        /// </summary>
        private void GetMailboxName(string recipient, ref string mailboxName)
        {
            try {
                using (DirectoryEntry rootDSE = new DirectoryEntry("LDAP://RootDSE"))
                {
                    rootDSE.AuthenticationType = AuthenticationTypes.Secure | AuthenticationTypes.ReadonlyServer;
                    // Each call reads the default naming context again, so every recipient costs a
                    // RootDSE bind plus a search.
                    string defaultNC = rootDSE.Properties["defaultNamingContext"].Value.ToString();
                    string path = "LDAP://" + defaultNC;
                    using (DirectoryEntry entry = new DirectoryEntry(path))
                    {
                        entry.AuthenticationType = AuthenticationTypes.Secure | AuthenticationTypes.ReadonlyServer;
                        using (DirectorySearcher dsLookup = new DirectorySearcher(entry))
                        {
                            // This matches users or groups whose proxyAddresses holds "smtp:" plus
                            // the escaped address. For example, a*b@x becomes
                            // proxyAddresses=smtp:a\2ab@x.
                            dsLookup.Filter = String.Format("(&(|(objectClass=user)(objectClass=group))(&(proxyAddresses=smtp:{0})))", EscapeLdapFilterValue(recipient));
                            dsLookup.PropertiesToLoad.Add("mailNickname");
                            SearchResult rs = dsLookup.FindOne();

                            if (rs != null)
                            {
                                // Add the property to the hash.
                                if (rs.Properties.Contains("mailNickname"))
                                {
                                    // Only the first mailNickname value is used. If the attribute
                                    // is absent, mailboxName keeps whatever value it had.
                                    mailboxName = rs.Properties["mailNickname"][0].ToString();
                                }
                            }
                            else
                            {
                                // This non-empty marker is what lets the caller's loop treat the
                                // recipient as handled.
                                mailboxName = "(no-user-or-group)";
                            }

                            // LDAP Server Availability indication.
                            SetLdapAvailability(true);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // LDAP Server Availability indication.
                SetLdapAvailability(false);
            }
        }

        /// <summary>
        /// Escapes the filter metacharacters backslash, asterisk, parentheses and NUL as backslash
        /// plus two hex digits, so an address cannot change the filter's structure.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                // Null or empty input is returned unchanged and is never escaped.
                return value;
            }
            StringBuilder sb = new StringBuilder();
            foreach (char ch in value)
            {
                switch (ch)
                {
                    // The backslash must be escaped as \5c so existing backslashes are not read as
                    // the start of an escape.
                    case '\\': sb.Append(@"\5c"); break;
                    case '*': sb.Append(@"\2a"); break;
                    case '(': sb.Append(@"\28"); break;
                    case ')': sb.Append(@"\29"); break;
                    case '\0': sb.Append(@"\00"); break;
                    default: sb.Append(ch); break;
                }
            }
            return sb.ToString();
        }

        private static void SetLdapAvailability(bool ldapAvailable)
        {
            try {
                using (RegistryKey regkey = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Telnora\MailDefender\Antispam\"))
                {
                    DateTime earlier, now = DateTime.UtcNow;

                    string regDate = regkey.GetValue("LastLdapCheck", "").ToString();
                    if (string.IsNullOrEmpty(regDate))
                    {
                        regkey.SetValue("LdapAvailable", (ldapAvailable) ? 1 : 0);
                        regkey.SetValue("LastLdapCheck", now.ToString("s"));
                    }
                    else if (DateTime.TryParseExact(regDate, "s", new System.Globalization.CultureInfo(""), System.Globalization.DateTimeStyles.AdjustToUniversal, out earlier))
                    {
                        // The stored state only changes when the last check is at least 2 hours
                        // old, or when no check has been recorded. A failure within 2 hours of a
                        // recorded success is not saved.
                        if (now.Subtract(earlier).TotalHours >= 2.0)
                        {
                            regkey.SetValue("LdapAvailable", (ldapAvailable) ? 1 : 0);
                            regkey.SetValue("LastLdapCheck", now.ToString("s"));
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private static bool LdapAvailable()
        {
            bool value = true;
            try {
                using (RegistryKey regkey = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Telnora\MailDefender\Antispam\"))
                {
                    // A missing value defaults to 1, meaning available. A value that is not an
                    // integer throws, and the catch leaves the result true.
                    int ldapAvailable = (int)regkey.GetValue("LdapAvailable", 1);
                    if (ldapAvailable == 0)
                    {
                        DateTime earlier, now = DateTime.UtcNow;

                        string regDate = regkey.GetValue("LastLdapCheck", "").ToString();
                        // An unparseable or missing LastLdapCheck leaves value true, so the
                        // directory is tried again.
                        if (!string.IsNullOrEmpty(regDate) && DateTime.TryParseExact(regDate, "s", new System.Globalization.CultureInfo(""), System.Globalization.DateTimeStyles.AdjustToUniversal, out earlier))
                        {
                            // After a recorded failure, lookups are skipped for 2 hours. For
                            // example, a failure at 08:00 UTC blocks lookups until 10:00 UTC.
                            if (now.Subtract(earlier).TotalHours < 2.0)
                            {
                                value = false;
                            }
                            else
                            {
                                value = true;
                            }
                        }
                    }
                    else {
                        value = true;
                    }
                }
            }
            catch (Exception) {
            }
            return value;
        }

        private static void LogMessage(string methodName, string message)
        {
            string logPath = @"C:\Program Files\Telnora\MailDefender\";
            try
            {
                StringBuilder sb = new StringBuilder();
                // This uses local time, while the registry timestamps are UTC.
                sb.Append(DateTime.Now.ToString("s"));
                sb.Append("|");
                sb.Append(methodName);
                sb.Append("|");
                sb.Append(message);
                sb.Append("\r\n");
                System.IO.File.AppendAllText(logPath + @"log.txt", sb.ToString());
            }
            catch (Exception) {
            }
        }
    }
}
