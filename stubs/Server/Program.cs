// Stand-in for the provider's customer portal and the company mail server: starts both on 127.0.0.1.
using System;
using System.IO;
using System.Threading;

namespace EvlaRio.Server
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int http = 0, smtp = 0;
            string data = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--http") int.TryParse(args[i + 1], out http);
                else if (args[i] == "--smtp") int.TryParse(args[i + 1], out smtp);
                else if (args[i] == "--data") data = Path.GetFullPath(args[i + 1]);
            }
            if (http <= 0 || smtp <= 0 || data == null)
            {
                Console.Error.WriteLine("Aufruf: mono EvlaRio.Server.exe --http <Port> --smtp <Port> --data <Ordner>");
                return 2;
            }
            var store = Store.Open(data, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "seed"));
            var mail = new MailServer(store, smtp);
            mail.Start();
            new Portal(store, mail, http).Start();
            Console.WriteLine("Portal auf http://127.0.0.1:" + http + "/, Mailserver auf 127.0.0.1:" + smtp + ", Daten in " + data);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
