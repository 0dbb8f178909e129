/*
 * Declares the COM interface through which a COM caller runs Exchange and Active Directory jobs;
 * each method reports failure as text in its last out string, which the tests expect to be empty
 * on success, and the list methods also return names in an out string array.
 */
using System;
using System.Runtime.InteropServices;

namespace SystemTools_PSI
{
    /// <summary>
    /// COM callers bind to this Guid and to the order of the methods, so changing either breaks
    /// callers already built against the interface.
    /// </summary>
    [ComVisible(true)]
    [Guid("30F5D02B-B133-4C5E-A272-77B583E9E782")]
    public interface ISystemToolsPsiProxy
    {
        void DisableMailbox(string remoteserver, string ADsPath, string Controller, out string error);

        void CreateMailbox(string remoteserver, string ADsPath, string Alias, string Database, string Controller, string RetentionPolicy, out string error);

        void MailEnableGroup(string remoteserver, string ADsPath, string Alias, string DisplayName, string Email, string Controller, string IsContact, out string error);

        void CreateArchive(string remoteserver, string ADsPath, string ArchiveName, string ArchiveType, string ArchiveLocation, out string error);

        void DisableArchive(string remoteserver, string ADsPath, string ArchiveType, out string error);

        void SetRetentionPolicy(string remoteserver, string ADsPath, string Policy, string Controller, out string error);

        void HideFromAddressList(string remoteserver, string ADsPath, string Hide, string Controller, string IsContact, out string error);

        void SetPreventDeletion(string remoteserver, string ADsPath, string Protect, out string error);

        void InstallMsa(string remoteserver, string Msa, out string error);

        void MailDisableGroup(string remoteserver, string ADsPath, string Controller, string IsContact, out string error);

        void GetRetentionPolicies(string remoteserver, out string[] policies, out string error);

        void GetExchangeDatabases(string remoteserver, string server, out string[] databases, out string error);

        /// <summary>
        /// The tests expect servers to stay null when the call cannot reach the server.
        /// </summary>
        void GetExchangeServers(string remoteserver, string domain, out string[] servers, out string error);
    }
}
