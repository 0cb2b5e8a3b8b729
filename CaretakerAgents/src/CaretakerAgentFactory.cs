/*
 * Supplies the Exchange SMTP receive pipeline with the spam-scoring agent.
 */
namespace CaretakerAgents
{
    using System.Security.Permissions;
    using Microsoft.Exchange.Data.Transport;
    using Microsoft.Exchange.Data.Transport.Routing;
    using Microsoft.Exchange.Data.Transport.Smtp;

    public sealed class CaretakerAgentFactory : SmtpReceiveAgentFactory
    {
        public override SmtpReceiveAgent CreateAgent(SmtpServer server)
        {
            // The server argument is unused; each call returns a separate agent.
            return new CaretakerTransportAgent();
        }
    }
}
