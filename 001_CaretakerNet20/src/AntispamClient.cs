using System;

namespace Caretaker.Net20
{
    public partial class AntispamClient : IDisposable
    {
        /// <summary>
        /// Native pointer; the garbage collector never frees it.
        /// </summary>
        private unsafe Caretaker.Antispam.AntispamClient* _client;

        public AntispamClient()
        {

        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            // Finalization is then skipped.
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
