// Stand-in for the application's SQL Server database, which cannot be had here: a small TDS server on
// 127.0.0.1 that answers Mono's System.Data.SqlClient with the stored procedures the Security code calls,
// its own four and those of ASP.NET's SqlMembershipProvider, SqlRoleProvider and SqlProfileProvider,
// doing their work on in-memory tables. The application users and their roles are seeded from a JSON file.
//
//   dotnet ApplicationDatabase.dll <port> <users.json>
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace ApplicationDatabase
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? Int32.Parse(args[0]) : 1433;
            Database database = new Database();
            if (args.Length > 1)
            {
                database.Seed(args[1]);
            }

            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("Application database stand-in listening on 127.0.0.1:" + port);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Task.Run(() => new TdsSession(client, database).Run());
            }
        }
    }
}
