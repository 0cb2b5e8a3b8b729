/*
 * Keeps a native antispam client struct in unmanaged heap memory, allocated and given a port on
 * construction; Dispose hands off to Dispose(true) and suppresses finalization.
 */
using System;
using System.Runtime.InteropServices;

namespace Caretaker.Net20
{
    public partial class AntispamClient : IDisposable
    {
        private unsafe Caretaker.Antispam.AntispamClient* _client;

        public unsafe AntispamClient()
        {
            // AllocHGlobal does not zero the block it returns, so only Port gets a known value
            // here.
            _client = (Caretaker.Antispam.AntispamClient*)Marshal.AllocHGlobal(sizeof(Caretaker.Antispam.AntispamClient));
            // spamd's own default port, on this machine.
            _client->Port = 783;
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            // After an explicit Dispose, the finalizer no longer needs to run.
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
