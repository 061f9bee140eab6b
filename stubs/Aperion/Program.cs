// STAND-IN for the Aperion ESL web API: see AperionServer.cs.
// Usage: dotnet run --project stubs/Aperion -- <url prefix> <client id> <client secret> <customerStoreCode>/<storeCode>
using System;
using System.Threading;

namespace AperionStub
{
    class Program
    {
        static void Main(string[] args)
        {
            using (new AperionServer(args[0], args[1], args[2], args[3]))
            {
                Console.WriteLine($"Aperion stand-in listening on {args[0]} for {args[3]}");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
