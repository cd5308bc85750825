// Stand-in for the company mail server: plain SMTP on 127.0.0.1; holds mails with X-IDO-Send-At until their time.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;

namespace EvlaRio.Server
{
    /// <summary>
    /// Nimmt Mails an und „versendet“ sie, indem es sie nach <c>sent/</c> schreibt und in <c>sent.log</c>
    /// (eine JSON-Zeile je Mail) vermerkt. Mails mit <c>X-IDO-Send-At: &lt;Unix-Sekunden&gt;; id=&lt;Id&gt;</c>
    /// liegen bis dahin in <c>held/</c> und lassen sich über das Portal zurückholen.
    /// </summary>
    internal sealed class MailServer
    {
        private static readonly Regex SendAt = new Regex(@"^\s*(\d+)\s*;\s*id=([A-Za-z0-9_-]+)\s*$");

        private readonly Store _store;
        private readonly TcpListener _listener;
        private Timer _timer;

        public MailServer(Store store, int port)
        {
            _store = store;
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var client = _listener.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(_ => Session(client));
                }
            }) { IsBackground = true }.Start();
            _timer = new Timer(_ => DeliverDue(), null, 0, 1000);
        }

        /// <summary>Holt eine gehaltene Mail zurück; „zurückgeholt“ nur, solange sie noch hier liegt.</summary>
        public string Cancel(string id)
        {
            var held = _store.Scheduled.FirstOrDefault(h => h.Id == id);
            if (held == null) return "unbekannt";
            if (held.Status != "gehalten") return held.Status;
            File.Delete(_store.PathOf(held.File));
            _store.Scheduled.Remove(held);
            return "zurückgeholt";
        }

        private void Session(TcpClient client)
        {
            try
            {
                using (client)
                using (var stream = client.GetStream())
                {
                    var reader = new StreamReader(stream, Mime.Latin1);
                    var writer = new StreamWriter(stream, Mime.Latin1) { NewLine = "\r\n", AutoFlush = true };
                    writer.WriteLine("220 127.0.0.1 EvlaRio-Mailserver bereit");
                    string from = null, line;
                    var to = new List<string>();
                    while ((line = reader.ReadLine()) != null)
                    {
                        switch ((line.Length > 4 ? line.Substring(0, 4) : line).Trim().ToUpperInvariant())
                        {
                            case "HELO": writer.WriteLine("250 127.0.0.1"); break;
                            case "EHLO": writer.WriteLine("250-127.0.0.1"); writer.WriteLine("250 8BITMIME"); break;
                            case "MAIL": from = Address(line); to.Clear(); writer.WriteLine("250 OK"); break;
                            case "RCPT":
                                if (from == null) { writer.WriteLine("503 Erst MAIL FROM"); break; }
                                to.Add(Address(line));
                                writer.WriteLine("250 OK");
                                break;
                            case "DATA":
                                if (to.Count == 0) { writer.WriteLine("503 Erst RCPT TO"); break; }
                                writer.WriteLine("354 Ende mit <CRLF>.<CRLF>");
                                var text = new StringBuilder();
                                while ((line = reader.ReadLine()) != null && line != ".")
                                    text.Append(line.StartsWith(".") ? line.Substring(1) : line).Append("\r\n");
                                Accept(from, to, text.ToString());
                                from = null;
                                to.Clear();
                                writer.WriteLine("250 OK angenommen");
                                break;
                            case "RSET": from = null; to.Clear(); writer.WriteLine("250 OK"); break;
                            case "NOOP": writer.WriteLine("250 OK"); break;
                            case "QUIT": writer.WriteLine("221 Tschüss"); return;
                            default: writer.WriteLine("502 Befehl unbekannt"); break;
                        }
                    }
                }
            }
            catch (IOException)
            {
                // Verbindung abgebrochen.
            }
        }

        private static string Address(string line)
        {
            var value = line.Substring(line.IndexOf(':') + 1).Trim();
            var match = Regex.Match(value, "<([^>]*)>");
            return match.Success ? match.Groups[1].Value : value.Split(' ')[0];
        }

        private void Accept(string from, List<string> to, string text)
        {
            var match = SendAt.Match(Mime.Parse(text).Raw("X-IDO-Send-At") ?? string.Empty);
            lock (_store)
            {
                if (match.Success && long.Parse(match.Groups[1].Value) > Store.Now())
                {
                    var id = match.Groups[2].Value;
                    _store.Scheduled.RemoveAll(h => h.Id == id);
                    var held = new Held { Id = id, From = from, To = new List<string>(to), Due = long.Parse(match.Groups[1].Value), File = "held/" + id + ".eml", Status = "gehalten" };
                    Directory.CreateDirectory(_store.PathOf("held"));
                    File.WriteAllText(_store.PathOf(held.File), text, Mime.Latin1);
                    _store.Scheduled.Add(held);
                    Console.WriteLine("Mail " + id + " gehalten bis " + DateTimeOffset.FromUnixTimeSeconds(held.Due).LocalDateTime);
                }
                else
                {
                    Deliver(text, from, to, match.Success ? match.Groups[2].Value : null);
                }
                _store.Save();
            }
        }

        private void DeliverDue()
        {
            lock (_store)
            {
                var due = _store.Scheduled.Where(h => h.Status == "gehalten" && h.Due <= Store.Now()).ToList();
                foreach (var held in due)
                {
                    Deliver(File.ReadAllText(_store.PathOf(held.File), Mime.Latin1), held.From, held.To, held.Id);
                    File.Delete(_store.PathOf(held.File));
                    held.Status = "versendet";
                }
                if (due.Count > 0) _store.Save();
            }
        }

        /// <summary>Versendet = ohne den Haltekopf nach <c>sent/</c> geschrieben und in <c>sent.log</c> vermerkt.</summary>
        private void Deliver(string text, string from, List<string> rcpt, string id)
        {
            int head = text.IndexOf("\r\n\r\n", StringComparison.Ordinal) + 2;
            if (head > 1)
                text = Regex.Replace(text.Substring(0, head), @"^X-IDO-Send-At:.*\r\n([ \t].*\r\n)*", string.Empty,
                    RegexOptions.Multiline | RegexOptions.IgnoreCase) + text.Substring(head);
            var mime = Mime.Parse(text);
            var file = "sent/" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + _store.Next() + ".eml";
            Directory.CreateDirectory(_store.PathOf("sent"));
            File.WriteAllText(_store.PathOf(file), text, Mime.Latin1);
            var entry = new { at = Store.Now(), id, from, rcpt, to = mime.Header("To"), cc = mime.Header("Cc"), subject = mime.Header("Subject"), file };
            File.AppendAllText(_store.PathOf("sent.log"), JsonConvert.SerializeObject(entry, Store.Json) + "\n");
            Console.WriteLine("Mail versendet: " + file);
        }
    }
}
