using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Smtp;

namespace ValbeNor
{
    /// <summary>
    /// TelnoraAgentFactory is a factory class used to instanciate an SMTP transport agent.
    /// This factory is used when a receive connector consumes an agent
    /// </summary>
    public sealed class TelnoraAgentFactory : SmtpReceiveAgentFactory
    {
        /// <summary>
        /// CreateAgent is a required method that Exchnage calls to create a new transport agent for each message
        /// </summary>
        public override SmtpReceiveAgent CreateAgent(SmtpServer server)
        {
            // Return our agent
            return new TelnoraTransportAgent(server);
        }
    }
}
