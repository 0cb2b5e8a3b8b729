/*
 * Scores each incoming message for spam and records the result in its top-level headers. When the
 * message data has been fully received, the handler turns the whole MIME document into one string
 * and passes it to an AntispamClient. Only if the classifier reports success does it replace any
 * old checker, report and status headers with fresh ones. The status header's Yes/No verdict is
 * set from the returned score against a fixed limit of 10.0.
 */
namespace CaretakerAgents
{
    using System;
    using Microsoft.Exchange.Data;
    using Microsoft.Exchange.Data.Mime;
    using Microsoft.Exchange.Data.Transport;
    using Microsoft.Exchange.Data.Transport.Smtp;
    using Microsoft.Exchange.Data.Transport.Email;
    using Caretaker.Net20;
    using System.IO;

    public class CaretakerTransportAgent : SmtpReceiveAgent
    {
        public CaretakerTransportAgent()
        {
            // Handlers are attached per agent instance, so each agent the factory creates is
            // registered separately.
            OnEndOfData += new EndOfDataEventHandler(CaretakerEndOfDataHandler);
        }

        /// <summary>
        /// Any exception is caught without rethrowing, and any header edits made before it are
        /// kept.
        /// </summary>
        void CaretakerEndOfDataHandler(ReceiveMessageEventSource source, EndOfDataEventArgs e)
        {
	    int spamProbability = 0;
	    double score = 0.0;
	    string checker = string.Empty;
	    string report = string.Empty;
	    string status = string.Empty;
            string checkerHeader = "X-Spam-Checker-Version";
            string reportHeader = "X-Spam-Report";
            string statusHeader = "X-Spam-Status";

            try
            {
                Stream mail = new MemoryStream();
                e.MailItem.Message.MimeDocument.WriteTo(mail);
                mail.Flush();
                // The write leaves the position at the end, so without this reset ReadToEnd would
                // return an empty string.
                mail.Position = 0;
                StreamReader reader = new StreamReader(mail);
                string message = reader.ReadToEnd();

                using (AntispamClient classify = new AntispamClient())
                {
                    // All five result values are passed by ref and are only used when this call
                    // returns true.
                    if (classify.ClassifyMessage(message, 120000, ref spamProbability, ref score,
                                    ref checker, ref report, ref status))
                    {
                        MimeDocument email = e.MailItem.Message.MimeDocument;
                        HeaderList rHeaders = email.RootPart.Headers;
                        // FindFirst finds one copy at a time, so each header is looked up again
                        // until a message carrying duplicates keeps none.
                        Header oldChecker = rHeaders.FindFirst(checkerHeader);
                        Header oldReport = rHeaders.FindFirst(reportHeader);
                        Header oldStatus = rHeaders.FindFirst(statusHeader);

                        while (oldChecker != null)
                        {
                            oldChecker.RemoveFromParent();
                            oldChecker = rHeaders.FindFirst(checkerHeader);
                        }
                        while (oldReport != null)
                        {
                            oldReport.RemoveFromParent();
                            oldReport = rHeaders.FindFirst(reportHeader);
                        }
                        while (oldStatus != null)
                        {
                            oldStatus.RemoveFromParent();
                            oldStatus = rHeaders.FindFirst(statusHeader);
                        }

                        // The first header is captured once, before any insertion, so the three
                        // headers below land above it in order: checker, report, status.
                        MimeNode firstHeader = rHeaders.FirstChild;

                        TextHeader newChecker = new TextHeader(checkerHeader, checker);
                        // Removing each CRLF followed by a tab joins continued lines of the report
                        // into one line for the new header.
                        report = report.Replace("\r\n\t", "");
                        TextHeader newReport = new TextHeader(reportHeader, report);
                        string txtScore;
                        // A score below 10 gives "No". For example, 12.34 is at least 10, so the
                        // value becomes "Yes, Score=12.3 (Required=10.0)".
                        if (score < 10)
                        {
                            txtScore = String.Format("{0}, Score={1:0.0} (Required={2:0.0})", "No", score, 10.0);
                        }
                        else
                        {
                            txtScore = String.Format("{0}, Score={1:0.0} (Required={2:0.0})", "Yes", score, 10.0);
                        }
                        TextHeader newStatus = new TextHeader(statusHeader, txtScore);
                        rHeaders.InsertBefore(newChecker, firstHeader);
                        rHeaders.InsertBefore(newReport, firstHeader);
                        rHeaders.InsertBefore(newStatus, firstHeader);
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
