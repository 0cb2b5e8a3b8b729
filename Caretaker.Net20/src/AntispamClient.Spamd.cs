using System;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Licensing;
using Microsoft.Win32;

namespace Caretaker.Net20
{
    public partial class AntispamClient
    {
        ~AntispamClient()
        {
            Dispose(false);
        }

        protected virtual unsafe void Dispose(bool disposing)
        {
            if (_client != null)
            {
                Marshal.FreeHGlobal((IntPtr)_client);
                _client = null;
            }
        }

        /// <summary>
        /// Asks spamd for the headers it would add to the message. Any failure returns false and
        /// leaves the ref values as they were.
        /// </summary>
        public unsafe bool ClassifyMessage(string message, int timeout, ref int spamProbability, ref double score,
            ref string checker, ref string report, ref string status)
        {
            try
            {
                using (TcpClient spamd = new TcpClient())
                {
                    spamd.SendTimeout = timeout;
                    spamd.ReceiveTimeout = timeout;
                    spamd.Connect("localhost", _client->Port);
                    byte[] body = Encoding.UTF8.GetBytes(message);
                    byte[] request = Encoding.ASCII.GetBytes("HEADERS SPAMC/1.5\r\nContent-length: " + body.Length + "\r\n\r\n");
                    NetworkStream stream = spamd.GetStream();
                    stream.Write(request, 0, request.Length);
                    stream.Write(body, 0, body.Length);
                    string answer;
                    using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                    {
                        answer = reader.ReadToEnd();
                    }

                    // The first line is "SPAMD/1.1 0 EX_OK"; any other code is a failure.
                    Match spam = Regex.Match(answer, @"^SPAMD/\S+ 0 EX_OK\r\n(?:.*\r\n)*?Spam: \w+ ; (\S+) /");
                    if (!spam.Success)
                        return false;
                    score = double.Parse(spam.Groups[1].Value, CultureInfo.InvariantCulture);
                    checker = HeaderValue(answer, "X-Spam-Checker-Version");
                    report = HeaderValue(answer, "X-Spam-Report");
                    status = HeaderValue(answer, "X-Spam-Status");
                    spamProbability = HeaderValue(answer, "X-Spam-Level").Trim().Length;
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The raw value of a header, folded lines included; empty when the header is absent.
        /// </summary>
        private static string HeaderValue(string headers, string name)
        {
            Match header = Regex.Match(headers, "^" + name + @":[ \t]*([^\r\n]*(?:\r\n[ \t][^\r\n]*)*)", RegexOptions.Multiline | RegexOptions.IgnoreCase);
            return header.Success ? header.Groups[1].Value : string.Empty;
        }

        /// <summary>
        /// Reads the licensee's name and key from the registry and asks the licence server
        /// whether they are valid; notify is set when it refuses.
        /// </summary>
        public bool ValidLicense(ref string name, ref string key, ref bool notify)
        {
            name = string.Empty;
            key = string.Empty;
            using (RegistryKey regkey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Telnora\MailDefender\Antispam", false))
            {
                if (regkey != null)
                {
                    name = regkey.GetValue("LicenseName", string.Empty).ToString();
                    key = regkey.GetValue("LicenseKey", string.Empty).ToString();
                }
            }
            bool valid = LicenseServer.ValidLicense(name, key);
            if (!valid)
                notify = true;
            return valid;
        }

        /// <summary>
        /// Asks the licence server whether the mailbox is licensed under name and key; notify is
        /// set when it refuses.
        /// </summary>
        public bool UserHasLicense(ref string mailboxName, ref string name, ref string key, ref bool notify)
        {
            bool valid = LicenseServer.UserHasLicense(mailboxName, name, key);
            if (!valid)
                notify = true;
            return valid;
        }
    }
}
