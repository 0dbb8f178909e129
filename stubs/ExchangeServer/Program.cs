// Stand-in for an Exchange server's remote PowerShell endpoint and a domain controller: it answers the wire
// of ../shared/stand-in-wire.md from a small directory kept in memory.
// Usage: ExchangeServer PORT DIRECTORY-FILE
using System.Threading;

namespace ExchangeServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            new StandInServer(args[1]).Start(int.Parse(args[0]));
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
