/*
 * Loads a named SMTP receive agent factory from the DLLs beside the program, builds a mail item
 * from a message file and the remaining arguments, and drives one agent through end-of-data. It
 * then writes the possibly changed message to standard output as raw bytes, followed by a
 * plain-text summary of each message the agent handed to the server. Exit code 2 means bad
 * arguments or no such type; 0 means it ran.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Email;
using Microsoft.Exchange.Data.Transport.Smtp;

namespace Example
{
    /// <summary>
    /// Does Exchange's part for one message: creates the named agent factory and its agent, raises
    /// end-of-data, then prints the message as the agent left it and every message it submitted.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // At least three arguments are needed: factory type, message file and one or more
            // recipients.
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: Example.exe <factory type> <message file> <recipient>...");
                return 2;
            }
            // The factory is looked up in the assemblies beside this program, as Exchange would.
            Type type = null;
            // DLLs are tried in the order Directory.GetFiles returns them, and the first one whose
            // GetType finds the full type name wins; every DLL before it is still loaded.
            foreach (string dll in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
            {
                type = Assembly.LoadFrom(dll).GetType(args[0]);
                if (type != null)
                    break;
            }
            if (type == null)
            {
                Console.Error.WriteLine("no type " + args[0]);
                return 2;
            }
            // The type needs a public parameterless constructor, and the cast fails if it is not
            // an SmtpReceiveAgentFactory.
            SmtpReceiveAgentFactory factory = (SmtpReceiveAgentFactory)Activator.CreateInstance(type);
            SmtpServer server = new SmtpServer();
            // Every argument after the message file is a recipient; for example, 4 arguments give
            // 2 recipients.
            string[] recipients = new string[args.Length - 2];
            Array.Copy(args, 2, recipients, 0, recipients.Length);
            MailItem item = new MailItem(File.ReadAllBytes(args[1]), recipients);
            factory.CreateAgent(server).RaiseEndOfData(item);

            // The message goes out through the raw stdout stream, so its header and body bytes
            // bypass the Console text encoding.
            using (Stream output = Console.OpenStandardOutput())
            {
                item.Message.MimeDocument.WriteTo(output);
            }
            // Submitted messages are printed as a readable summary, not as MIME.
            foreach (EmailMessage message in server.Submitted)
            {
                Console.WriteLine();
                Console.WriteLine("--- submitted");
                Console.WriteLine("From: {0} <{1}>", message.From.DisplayName, message.From.SmtpAddress);
                foreach (EmailRecipient to in message.To)
                    Console.WriteLine("To: {0} <{1}>", to.DisplayName, to.SmtpAddress);
                Console.WriteLine("Subject: " + message.Subject);
                Console.WriteLine("Importance: " + message.Importance);
                Console.WriteLine();
                using (StreamReader reader = new StreamReader(message.Body.GetContentReadStream()))
                {
                    Console.WriteLine(reader.ReadToEnd());
                }
            }
            return 0;
        }
    }
}
