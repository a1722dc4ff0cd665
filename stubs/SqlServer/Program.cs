// Stand-in for SQL Server, which can't be had here: listens on 127.0.0.1 and speaks enough of the
// TDS 7.4 protocol for System.Data.SqlClient, running the SQL it is sent on SQLite, one file per
// database name in the data folder.
// Usage: SqlServer --data DIR [--port N] [--password PW]
using System.Net;
using System.Net.Sockets;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string dataDir = "data";
            int port = 1433;
            string password = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--data": dataDir = args[i + 1]; break;
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--password": password = args[i + 1]; break;
                    default: Console.Error.WriteLine("unknown option " + args[i]); return;
                }
            }
            Directory.CreateDirectory(dataDir);
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + port + ", data in " + Path.GetFullPath(dataDir));
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                TdsSession session = new TdsSession(client, dataDir, password);
                new Thread(session.Run) { IsBackground = true }.Start();
            }
        }
    }
}
