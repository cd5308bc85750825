using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using EvlaRio.Core.Api;
using EvlaRio.Core.Settings;
using EvlaRio.Outlook;
using Newtonsoft.Json.Linq;
using OutlookStandIn;
using Host = OutlookHost.Program;

namespace EvlaRio.Tests.Jobs
{
    /// <summary>The portal and mail server stand-in, started as its own process on free ports with its seed data
    /// in a new folder.</summary>
    internal sealed class Portal : IDisposable
    {
        public const string Anna = "anna.berger@firma-beispiel.de", AnnaPassword = "Sonne-2026";
        public const string Ben = "ben.kraus@firma-beispiel.de", BenPassword = "Regen-2026";

        public readonly string Url, Data;
        public readonly int Smtp;
        private readonly Process _process;

        public Portal()
        {
            Data = Stage.NewFolder("portal");
            int http = FreePort();
            Smtp = FreePort();
            Url = "http://127.0.0.1:" + http;
            var exe = Path.Combine(Stage.Root, "stubs", "Server", "bin", Stage.Configuration, "net48", "EvlaRio.Server.exe");
            _process = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" --http {http} --smtp {Smtp} --data \"{Data}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            _process.OutputDataReceived += (s, e) => { };
            _process.BeginOutputReadLine();
            Desk.Until(() => { try { new WebClient().DownloadString(Url + "/addin/version.txt"); return true; } catch (WebException) { return false; } },
                       "Portal gestartet");
        }

        /// <summary>A client of the portal for an account, as the tests check what a job left there.</summary>
        public ApiClient As(string email = Anna, string password = AnnaPassword)
        {
            using (var anonymous = new ApiClient(Url))
                return new ApiClient(Url, anonymous.RegisterAsync(email, password, "Test").GetAwaiter().GetResult().Token);
        }

        /// <summary>What the portal keeps, as it wrote it last.</summary>
        public JObject State => JObject.Parse(File.ReadAllText(Path.Combine(Data, "portal.json")));

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            try { _process.Kill(); } catch (InvalidOperationException) { }
            _process.WaitForExit(5000);
        }
    }

    /// <summary>Outlook's stand-in with the add-in loaded as the host program loads it, for one account; the add-in's
    /// settings point at the portal, and with <c>registered</c> it holds a key for the account.</summary>
    internal sealed class Stage : IDisposable
    {
        public static readonly string Root = FindRoot();
        public static readonly string Configuration = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name;

        public readonly Portal Portal;
        public readonly string Settings;

        public Stage(string account = Portal.Anna, string password = Portal.AnnaPassword, bool registered = true)
        {
            Portal = new Portal();
            var folder = NewFolder("user");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(folder, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(folder, "data"));
            Settings = AddinSettings.DefaultDirectory();
            var settings = new AddinSettings { Server = Portal.Url };
            if (registered)
            {
                using (var client = new ApiClient(Portal.Url))
                {
                    var result = client.RegisterAsync(account, password, "Test").GetAwaiter().GetResult();
                    settings.Email = result.Email;
                    settings.SetToken(new DpapiProtector(), result.Token);
                }
            }
            settings.Save(Settings);
            Host.Load(Path.Combine(folder, "profile"), account, null, Path.Combine(Root, "stubs", "OutlookHost", "seed"), "127.0.0.1:" + Portal.Smtp, Portal.Url);
            Host.AddIn.ThisAddIn_Startup(Host.AddIn, EventArgs.Empty);
        }

        public OutlookApplication App => Host.App;
        public AddinController Controller => Host.AddIn.Controller;
        public string Log => File.ReadAllText(Path.Combine(Settings, "log.txt"));

        /// <summary>A click on a ribbon control, with the explorer as its context unless another is given.</summary>
        public void Click(string id, object context = null, string tag = null)
        {
            var control = new RibbonControl(id, context ?? App.Explorer, tag);
            var ribbon = (Ribbon)Host.Ribbon;
            if (tag != null) ribbon.OnFollowup(control);
            else ribbon.OnAction(control);
        }

        public OutlookFolder Folder(string path) =>
            path.Split('\\').Aggregate((OutlookFolder)App.Session.Mailbox.GetRootFolder(), (f, name) => f.Children.First(c => c.Name == name));

        public void Dispose()
        {
            Desk.CloseAll();
            Host.AddIn.ThisAddIn_Shutdown(Host.AddIn, EventArgs.Empty);
            Portal.Dispose();
        }

        internal static string NewFolder(string name)
        {
            var path = Path.Combine(Path.GetTempPath(), "evlario-tests", name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(path);
            return path;
        }

        private static string FindRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "EvlaRio.sln"))) dir = dir.Parent;
            // The registry and the key store of this test run stay out of the user's home.
            Environment.SetEnvironmentVariable("HOME", NewFolder("home"));
            return dir.FullName;
        }
    }
}
