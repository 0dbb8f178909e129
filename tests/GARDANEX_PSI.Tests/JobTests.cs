using System;
using Xunit;

namespace SystemTools_PSI.Tests
{
    // One test a job, through the proxy as a COM caller holds it, against a fresh stand-in server.
    public sealed class JobTests : IDisposable
    {
        private readonly StandIn exchange = new StandIn();
        private readonly ISystemToolsPsiProxy proxy = new SystemToolsPsiProxy();
        private string error;

        public void Dispose() => exchange.Dispose();

        private void CreateAliceMailbox()
        {
            proxy.CreateMailbox(exchange.Address, StandIn.Alice, "asmith", "", "", "", out error);
            Assert.Equal("", error);
        }

        [Fact]
        public void CreateMailboxGivesTheUserAMailbox()
        {
            proxy.CreateMailbox(exchange.Address, StandIn.Alice, "asmith", "DB02", "", "Default MRM Policy", out error);
            Assert.Equal("", error);
            Assert.EndsWith("Database=DB02, Alias=asmith, RetentionPolicy=Default MRM Policy", exchange.Describe(StandIn.Alice));
        }

        [Fact]
        public void DisableMailboxRemovesTheMailbox()
        {
            CreateAliceMailbox();
            proxy.DisableMailbox(exchange.Address, StandIn.Alice, "", out error);
            Assert.Equal("", error);
            // Disabling clears everything Exchange kept of the user, so not even Database is left.
            Assert.DoesNotContain("Database", exchange.Describe(StandIn.Alice));
        }

        [Theory]
        [InlineData(StandIn.Sales, "sales@contoso.local", "FALSE", "PrimarySMTPAddress")]
        [InlineData(StandIn.Carol, "carol@vendor.example", "TRUE", "ExternalEmailAddress")]
        public void MailEnableGroupEnablesAGroupOrAContact(string dn, string email, string isContact, string address)
        {
            proxy.MailEnableGroup(exchange.Address, dn, "alias", "Display Name", email, "", isContact, out error);
            Assert.Equal("", error);
            // Alias and DisplayName are stored before the address attribute, PrimarySMTPAddress
            // for a group and ExternalEmailAddress for a contact, which the theory passes as its
            // last value.
            Assert.EndsWith("Alias=alias, DisplayName=Display Name, " + address + "=" + email, exchange.Describe(dn));
        }

        [Theory]
        [InlineData(StandIn.Sales, "FALSE")]
        [InlineData(StandIn.Carol, "TRUE")]
        public void MailDisableGroupDisablesAGroupOrAContact(string dn, string isContact)
        {
            proxy.MailEnableGroup(exchange.Address, dn, "alias", "", "mail@contoso.local", "", isContact, out error);
            proxy.MailDisableGroup(exchange.Address, dn, "", isContact, out error);
            Assert.Equal("", error);
            Assert.DoesNotContain("Alias", exchange.Describe(dn));
        }

        [Theory]
        [InlineData("LOCAL", "DB02")]
        [InlineData("REMOTE", "contoso.mail.onmicrosoft.com")]
        public void CreateArchiveGivesTheMailboxAnArchive(string archiveType, string archiveLocation)
        {
            CreateAliceMailbox();
            proxy.CreateArchive(exchange.Address, StandIn.Alice, "Alice Archive", archiveType, archiveLocation, out error);
            Assert.Equal("", error);
            Assert.Contains("=" + archiveLocation, exchange.Describe(StandIn.Alice));
        }

        [Fact]
        public void DisableArchiveRemovesOnlyTheArchiveOfThatType()
        {
            CreateAliceMailbox();
            proxy.CreateArchive(exchange.Address, StandIn.Alice, "", "LOCAL", "", out error);
            proxy.DisableArchive(exchange.Address, StandIn.Alice, "REMOTE", out error);
            Assert.Contains("no remote archive", error);
            proxy.DisableArchive(exchange.Address, StandIn.Alice, "LOCAL", out error);
            Assert.Equal("", error);
            Assert.DoesNotContain("Archive", exchange.Describe(StandIn.Alice));
        }

        [Fact]
        public void SetRetentionPolicySetsAndClearsThePolicy()
        {
            CreateAliceMailbox();
            proxy.SetRetentionPolicy(exchange.Address, StandIn.Alice, "Seven Year Retention", "", out error);
            Assert.Equal("", error);
            Assert.Contains("RetentionPolicy=Seven Year Retention", exchange.Describe(StandIn.Alice));
            proxy.SetRetentionPolicy(exchange.Address, StandIn.Alice, "", "", out error);
            Assert.Equal("", error);
            Assert.DoesNotContain("RetentionPolicy", exchange.Describe(StandIn.Alice));
        }

        [Fact]
        public void HideFromAddressListHidesAMailbox()
        {
            CreateAliceMailbox();
            proxy.HideFromAddressList(exchange.Address, StandIn.Alice, "TRUE", "", "FALSE", out error);
            Assert.Equal("", error);
            Assert.Contains("HiddenFromAddressListsEnabled=True", exchange.Describe(StandIn.Alice));
        }

        [Fact]
        public void HideFromAddressListHidesAMailContact()
        {
            proxy.HideFromAddressList(exchange.Address, StandIn.Carol, "TRUE", "", "TRUE", out error);
            Assert.Contains("not mail-enabled", error);
            proxy.MailEnableGroup(exchange.Address, StandIn.Carol, "carol", "", "carol@vendor.example", "", "TRUE", out error);
            proxy.HideFromAddressList(exchange.Address, StandIn.Carol, "TRUE", "", "TRUE", out error);
            Assert.Equal("", error);
            Assert.Contains("HiddenFromAddressListsEnabled=True", exchange.Describe(StandIn.Carol));
        }

        [Fact]
        public void InstallMsaImportsTheActiveDirectoryModule()
        {
            proxy.InstallMsa(exchange.Address, "msa01", out error);
            Assert.Equal("", error);
        }

        [Fact]
        public void GetRetentionPoliciesListsThePolicies()
        {
            proxy.GetRetentionPolicies(exchange.Address, out string[] policies, out error);
            Assert.Equal("", error);
            Assert.Equal(new[] { "Default MRM Policy", "Seven Year Retention" }, policies);
        }

        [Fact]
        public void GetExchangeDatabasesListsTheDatabasesOfAServerOrOfAll()
        {
            proxy.GetExchangeDatabases(exchange.Address, "EXCH02", out string[] databases, out error);
            Assert.Equal("", error);
            Assert.Equal(new[] { "DB02" }, databases);
            proxy.GetExchangeDatabases(exchange.Address, "", out databases, out error);
            Assert.Equal(new[] { "DB01", "DB02" }, databases);
        }

        [Fact]
        public void GetExchangeServersListsTheServersOfTheDomain()
        {
            proxy.GetExchangeServers(exchange.Address, "contoso.local", out string[] servers, out error);
            Assert.Equal("", error);
            // Only servers whose domain matches contoso.local, ignoring case, are listed.
            Assert.Equal(new[] { "EXCH01", "EXCH02" }, servers);
        }
    }
}
