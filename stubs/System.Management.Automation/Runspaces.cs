// Stand-in for PowerShell's System.Management.Automation.Runspaces: a runspace only knows where its
// commands go, as ../shared/stand-in-wire.md says; nothing runs in it.
using System;
using System.Collections.Generic;

namespace System.Management.Automation.Runspaces
{
    public sealed class WSManConnectionInfo
    {
        /// <summary>
        /// The shell URI and the credential are dropped here; the real class uses them to pick the
        /// endpoint and to log on.
        /// </summary>
        public WSManConnectionInfo(Uri uri, string shellUri, PSCredential credential)
        {
            ConnectionUri = uri;
        }

        public Uri ConnectionUri { get; }
    }

    public sealed class InitialSessionState
    {
        internal readonly List<string> Modules = new List<string>();

        public static InitialSessionState CreateDefault() => new InitialSessionState();

        public void ImportPSModule(string[] name)
        {
            Modules.AddRange(name);
        }
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace(WSManConnectionInfo connectionInfo) => new Runspace(connectionInfo, null);

        public static Runspace CreateRunspace(InitialSessionState initialSessionState) => new Runspace(null, initialSessionState);
    }

    public sealed class Runspace : IDisposable
    {
        private readonly WSManConnectionInfo connectionInfo;
        private readonly InitialSessionState initialSessionState;

        internal Runspace(WSManConnectionInfo connectionInfo, InitialSessionState initialSessionState)
        {
            this.connectionInfo = connectionInfo;
            this.initialSessionState = initialSessionState;
        }

        /// <summary>
        /// Does nothing, unlike a real runspace, which connects or loads its modules here.
        /// </summary>
        public void Open()
        {
        }

        public void Close()
        {
        }

        public void Dispose()
        {
        }

        // A remote runspace sends every command to its connection URI; a local one sends only the
        // commands of the activedirectory module, to the domain controller that LOGONSERVER names.
        internal Uri Target(string command)
        {
            if (connectionInfo != null)
            {
                return connectionInfo.ConnectionUri;
            }
            string logonServer = Environment.GetEnvironmentVariable("LOGONSERVER");
            if (!initialSessionState.Modules.Exists(m => m.Equals("activedirectory", StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException($"The command '{command}' is not recognized: the module activedirectory is not imported.");
            }
            if (string.IsNullOrEmpty(logonServer))
            {
                throw new InvalidOperationException($"The command '{command}' is not recognized: no domain controller is known, LOGONSERVER is not set.");
            }
            return new Uri($"http://{logonServer}/");
        }
    }
}
