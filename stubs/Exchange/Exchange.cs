// Stand-in for Exchange, the host that loads the agents: only the types and members that the
// agents call, plus what a host needs to drive one (a MailItem made from a message file, a way
// to raise end-of-data, and the messages an SmtpServer was handed).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Microsoft.Exchange.Data
{
    /// <summary>
    /// Placeholder: the agents import this namespace but call nothing in it.
    /// </summary>
    public sealed class Placeholder
    {
    }
}

namespace Microsoft.Exchange.Data.Common
{
    /// <summary>
    /// Placeholder: the agents import this namespace but call nothing in it.
    /// </summary>
    public sealed class Placeholder
    {
    }
}

namespace Microsoft.Exchange.Data.Mime
{
    public class MimeNode
    {
        internal HeaderList parent;

        public void RemoveFromParent()
        {
            if (parent != null)
            {
                parent.children.Remove((Header)this);
                parent = null;
            }
        }
    }

    public class Header : MimeNode
    {
        internal string name;
        internal string value;

        public Header(string name, string value)
        {
            this.name = name;
            this.value = value;
        }
    }

    public class TextHeader : Header
    {
        public TextHeader(string name, string value)
            : base(name, value)
        {
        }
    }

    public class HeaderList : MimeNode
    {
        internal List<Header> children = new List<Header>();

        public MimeNode FirstChild
        {
            get { return (children.Count > 0) ? children[0] : null; }
        }

        public Header FindFirst(string name)
        {
            foreach (Header header in children)
            {
                if (string.Compare(header.name, name, StringComparison.OrdinalIgnoreCase) == 0)
                    return header;
            }
            return null;
        }

        /// <summary>
        /// Inserts the header before refChild, or at the end when refChild is null.
        /// </summary>
        public void InsertBefore(MimeNode newChild, MimeNode refChild)
        {
            int index = children.IndexOf(refChild as Header);
            children.Insert((index < 0) ? children.Count : index, (Header)newChild);
            newChild.parent = this;
        }
    }

    public class MimePart
    {
        private HeaderList headers = new HeaderList();

        public HeaderList Headers
        {
            get { return headers; }
        }
    }

    /// <summary>
    /// The header block is parsed into a HeaderList (folded lines kept in the value); the body is
    /// kept as bytes and written back untouched.
    /// </summary>
    public class MimeDocument
    {
        // Latin-1 maps every byte to one char, so header bytes come back as they went in.
        private static readonly Encoding latin1 = Encoding.GetEncoding(28591);
        private MimePart rootPart = new MimePart();
        private byte[] body = new byte[0];

        public MimeDocument()
        {
        }

        public MimeDocument(byte[] message)
        {
            string text = latin1.GetString(message);
            int end = text.IndexOf("\r\n\r\n");
            int lf = text.IndexOf("\n\n");
            int skip = 4;
            if (lf >= 0 && (end < 0 || lf < end))
            {
                end = lf;
                skip = 2;
            }
            if (end < 0)
            {
                end = text.Length;
                skip = 0;
            }
            body = latin1.GetBytes(text.Substring(end + skip));
            Header last = null;
            foreach (string raw in text.Substring(0, end).Split('\n'))
            {
                string line = raw.TrimEnd('\r');
                int colon = line.IndexOf(':');
                if (last != null && (line.StartsWith(" ") || line.StartsWith("\t")))
                {
                    last.value += "\r\n" + line;
                }
                else if (colon > 0)
                {
                    last = new TextHeader(line.Substring(0, colon), line.Substring(colon + 1).TrimStart(' '));
                    rootPart.Headers.InsertBefore(last, null);
                }
            }
        }

        public MimePart RootPart
        {
            get { return rootPart; }
        }

        public void WriteTo(Stream stream)
        {
            StringBuilder sb = new StringBuilder();
            foreach (Header header in rootPart.Headers.children)
            {
                sb.Append(header.name).Append(": ").Append(header.value).Append("\r\n");
            }
            sb.Append("\r\n");
            byte[] head = latin1.GetBytes(sb.ToString());
            stream.Write(head, 0, head.Length);
            stream.Write(body, 0, body.Length);
        }
    }
}

namespace Microsoft.Exchange.Data.Transport.Routing
{
    public class RoutingAddress
    {
        private string address;

        public RoutingAddress(string address)
        {
            this.address = address;
        }

        public override string ToString()
        {
            return address;
        }
    }
}

namespace Microsoft.Exchange.Data.Transport.Email
{
    using Microsoft.Exchange.Data.Mime;

    public enum BodyFormat
    {
        None,
        Text,
        Html
    }

    public enum Importance
    {
        Normal,
        High,
        Low
    }

    public class EmailRecipient
    {
        public string DisplayName;
        public string SmtpAddress;

        public EmailRecipient(string displayName, string smtpAddress)
        {
            DisplayName = displayName;
            SmtpAddress = smtpAddress;
        }
    }

    public class Body
    {
        private MemoryStream content = new MemoryStream();

        public Stream GetContentWriteStream()
        {
            content = new MemoryStream();
            return content;
        }

        public Stream GetContentReadStream()
        {
            return new MemoryStream(content.ToArray());
        }
    }

    public class EmailMessage
    {
        private MimeDocument mimeDocument;
        public List<EmailRecipient> To = new List<EmailRecipient>();
        public EmailRecipient From;
        public Importance Importance = Importance.Normal;
        public Body Body = new Body();

        internal EmailMessage(MimeDocument mimeDocument)
        {
            this.mimeDocument = mimeDocument;
        }

        public static EmailMessage Create(BodyFormat format)
        {
            return new EmailMessage(new MimeDocument());
        }

        public MimeDocument MimeDocument
        {
            get { return mimeDocument; }
        }

        /// <summary>
        /// The Subject header of the root part; setting it replaces that header in place.
        /// </summary>
        public string Subject
        {
            get
            {
                Header subject = mimeDocument.RootPart.Headers.FindFirst("Subject");
                return (subject == null) ? string.Empty : subject.value;
            }
            set
            {
                HeaderList headers = mimeDocument.RootPart.Headers;
                Header old = headers.FindFirst("Subject");
                headers.InsertBefore(new TextHeader("Subject", value), old);
                if (old != null)
                    old.RemoveFromParent();
            }
        }
    }
}

namespace Microsoft.Exchange.Data.Transport
{
    using Microsoft.Exchange.Data.Mime;
    using Microsoft.Exchange.Data.Transport.Email;
    using Microsoft.Exchange.Data.Transport.Routing;

    public class EnvelopeRecipient
    {
        public RoutingAddress Address;

        public EnvelopeRecipient(string address)
        {
            Address = new RoutingAddress(address);
        }
    }

    public class MailItem
    {
        public EmailMessage Message;
        public List<EnvelopeRecipient> Recipients = new List<EnvelopeRecipient>();

        /// <summary>
        /// A mail item as the host receives it: the message file's bytes and the envelope
        /// recipients.
        /// </summary>
        public MailItem(byte[] message, string[] recipients)
        {
            Message = new EmailMessage(new MimeDocument(message));
            foreach (string recipient in recipients)
                Recipients.Add(new EnvelopeRecipient(recipient));
        }
    }

    public class SmtpServer
    {
        /// <summary>
        /// Every message submitted through this server, in order.
        /// </summary>
        public List<EmailMessage> Submitted = new List<EmailMessage>();

        public void SubmitMessage(EmailMessage message)
        {
            Submitted.Add(message);
        }
    }
}

namespace Microsoft.Exchange.Data.Transport.Smtp
{
    public class ReceiveMessageEventSource
    {
    }

    public class EndOfDataEventArgs : EventArgs
    {
        public MailItem MailItem;

        public EndOfDataEventArgs(MailItem mailItem)
        {
            MailItem = mailItem;
        }
    }

    public delegate void EndOfDataEventHandler(ReceiveMessageEventSource source, EndOfDataEventArgs e);

    public abstract class SmtpReceiveAgent
    {
        protected event EndOfDataEventHandler OnEndOfData;

        /// <summary>
        /// What the host does once the whole message has arrived.
        /// </summary>
        public void RaiseEndOfData(MailItem mailItem)
        {
            if (OnEndOfData != null)
                OnEndOfData(new ReceiveMessageEventSource(), new EndOfDataEventArgs(mailItem));
        }
    }

    public abstract class SmtpReceiveAgentFactory
    {
        public abstract SmtpReceiveAgent CreateAgent(SmtpServer server);
    }
}
