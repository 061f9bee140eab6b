// STAND-IN for SQL Server: see TdsServer.cs. Usage: dotnet run --project stubs/SqlServer -- <port> <sqlite file> [sql files run first...]
using System;
using System.Linq;
using System.Threading;

namespace SqlServerStub
{
    class Program
    {
        static void Main(string[] args)
        {
            using (var server = new TdsServer(int.Parse(args[0]), args[1], args.Skip(2).ToArray()))
            {
                Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{server.Port}, data in {args[1]}");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
