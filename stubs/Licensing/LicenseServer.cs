// Stand-in for the maker's licence server, which cannot be had here. It refuses every
// licence and every user; no key, setting, date or switch makes it accept.
namespace Licensing
{
    public static class LicenseServer
    {
        /// <summary>
        /// Whether the licensee's name and key make a valid licence: never.
        /// </summary>
        public static bool ValidLicense(string name, string key)
        {
            return false;
        }

        /// <summary>
        /// Whether the mailbox is licensed under the licensee's name and key: never.
        /// </summary>
        public static bool UserHasLicense(string mailboxName, string name, string key)
        {
            return false;
        }
    }
}
