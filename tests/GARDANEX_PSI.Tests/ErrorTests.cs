using System;
using Xunit;

namespace SystemTools_PSI.Tests
{
    public sealed class ErrorTests : IDisposable
    {
        private readonly StandIn exchange = new StandIn();
        private readonly ISystemToolsPsiProxy proxy = new SystemToolsPsiProxy();
        private string error;

        public void Dispose() => exchange.Dispose();

        [Fact]
        public void AServerThatIsNotThereIsReportedWithItsAddress()
        {
            // Nothing in this test listens on this port, so the call cannot connect and the error
            // must name the address the caller gave.
            string nowhere = $"localhost:{StandIn.FreePort()}";
            proxy.CreateMailbox(nowhere, StandIn.Alice, "asmith", "", "", "", out error);
            Assert.Contains(nowhere, error);
            proxy.GetExchangeServers(nowhere, "contoso.local", out string[] servers, out error);
            Assert.Contains(nowhere, error);
            // A failed list call leaves the out array null rather than empty.
            Assert.Null(servers);
        }

        [Fact]
        public void AnUnknownIdentityIsReported()
        {
            proxy.DisableMailbox(exchange.Address, "CN=Nobody,DC=contoso,DC=local", "", out error);
            Assert.Contains("CN=Nobody,DC=contoso,DC=local", error);
        }

        [Fact]
        public void CreateMailboxAndMailEnableGroupPrefixTheServersReason()
        {
            proxy.CreateMailbox(exchange.Address, StandIn.Alice, "asmith", "DB09", "", "", out error);
            Assert.StartsWith("Mailbox cannot be created. ", error);
            Assert.Contains("DB09", error);
            // As a contact with an empty email, Enable-MailContact fails for lacking
            // -ExternalEmailAddress, which the error must carry.
            proxy.MailEnableGroup(exchange.Address, StandIn.Carol, "carol", "", "", "", "TRUE", out error);
            Assert.StartsWith("Object cannot be mail enabled. ", error);
            Assert.Contains("ExternalEmailAddress", error);
        }
    }

    // SetPreventDeletion reads LOGONSERVER, one variable for the whole process: its tests stay in this one
    // class, which xunit runs one test at a time, and no other test reads it.
    public sealed class ActiveDirectoryTests : IDisposable
    {
        private readonly StandIn domainController = new StandIn();
        private readonly ISystemToolsPsiProxy proxy = new SystemToolsPsiProxy();

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("LOGONSERVER", null);
            domainController.Dispose();
        }

        [Fact]
        public void SetPreventDeletionProtectsTheObjectOnTheLogonServer()
        {
            Environment.SetEnvironmentVariable("LOGONSERVER", domainController.Address);
            // The remoteserver argument is empty: this job goes to the domain controller named by
            // LOGONSERVER, not to an Exchange server.
            proxy.SetPreventDeletion("", StandIn.Alice, "TRUE", out string error);
            Assert.Equal("", error);
            Assert.Contains("ProtectedFromAccidentalDeletion=True", domainController.Describe(StandIn.Alice));
            proxy.SetPreventDeletion("", "CN=Nobody,DC=contoso,DC=local", "TRUE", out error);
            Assert.Contains("CN=Nobody", error);
        }

        [Fact]
        public void SetPreventDeletionWithoutLogonServerIsReported()
        {
            // Cleared first because the machine running the tests may set LOGONSERVER itself.
            Environment.SetEnvironmentVariable("LOGONSERVER", null);
            proxy.SetPreventDeletion("", StandIn.Alice, "TRUE", out string error);
            Assert.Contains("LOGONSERVER", error);
        }
    }
}
