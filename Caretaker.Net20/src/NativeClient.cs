namespace Caretaker.Antispam
{
    /// <summary>
    /// What the client keeps between calls, in unmanaged memory: spamd's port on localhost.
    /// </summary>
    public struct AntispamClient
    {
        public int Port;
    }
}
