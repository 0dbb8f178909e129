/*
 * Starts a StandInServer on a port found by briefly binding port 0. It exposes the server's
 * host:port address and its Describe lookups to tests, and stops the server when the instance is
 * disposed.
 */
using System;
using System.Net;
using System.Net.Sockets;
using ExchangeServer;

namespace SystemTools_PSI.Tests
{
    // A stand-in Exchange server of its own for each test, on a free loopback port, with the shipped directory.
    public sealed class StandIn : IDisposable
    {
        public const string Alice = "CN=Alice Smith,OU=Staff,DC=contoso,DC=local";
        public const string Sales = "CN=Sales,OU=Groups,DC=contoso,DC=local";
        public const string Carol = "CN=Carol Vendor,OU=Contacts,DC=contoso,DC=local";

        private readonly StandInServer server = new StandInServer("directory.txt");

        public StandIn()
        {
            int port = FreePort();
            server.Start(port);
            Address = $"localhost:{port}";
        }

        public string Address { get; }

        public static int FreePort()
        {
            // Port 0 makes the operating system assign an unused loopback port. The probe is
            // stopped so that the server can then bind that same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public string Describe(string dn) => server.Describe(dn);

        public void Dispose() => server.Stop();
    }
}
