// Stand-in for the company mail server: reads a stored message (.eml) for the archive and the mail log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace EvlaRio.Server
{
    internal sealed class Mime
    {
        /// <summary>Eine Mail kommt als Bytes; ISO-8859-1 bildet jedes Byte auf ein Zeichen ab.</summary>
        public static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");

        private readonly List<KeyValuePair<string, string>> _headers = new List<KeyValuePair<string, string>>();
        private string _body;
        public readonly List<Mime> Parts = new List<Mime>();

        public static Mime Parse(string raw)
        {
            raw = raw.Replace("\r\n", "\n");
            var mime = new Mime();
            int split = raw.StartsWith("\n", StringComparison.Ordinal) ? 0 : raw.IndexOf("\n\n", StringComparison.Ordinal);
            string head = split < 0 ? raw : raw.Substring(0, split);
            mime._body = split < 0 ? string.Empty : raw.Substring(split + (split == 0 ? 1 : 2));
            foreach (var line in head.Split('\n'))
            {
                int colon = line.IndexOf(':');
                if ((line.StartsWith(" ") || line.StartsWith("\t")) && mime._headers.Count > 0)
                {
                    var last = mime._headers[mime._headers.Count - 1];
                    mime._headers[mime._headers.Count - 1] = new KeyValuePair<string, string>(last.Key, last.Value + " " + line.Trim());
                }
                else if (colon > 0)
                {
                    mime._headers.Add(new KeyValuePair<string, string>(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim()));
                }
            }
            var boundary = Param(mime.Raw("Content-Type"), "boundary");
            if (mime.Type.StartsWith("multipart/", StringComparison.Ordinal) && boundary != null)
            {
                var chunks = mime._body.Split(new[] { "--" + boundary }, StringSplitOptions.None);
                for (int i = 1; i < chunks.Length && !chunks[i].StartsWith("--", StringComparison.Ordinal); i++)
                {
                    mime.Parts.Add(Parse(chunks[i].StartsWith("\n", StringComparison.Ordinal) ? chunks[i].Substring(1) : chunks[i]));
                }
            }
            return mime;
        }

        public string Raw(string name)
            => _headers.Where(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase)).Select(h => h.Value).FirstOrDefault();

        /// <summary>Kopfzeile mit aufgelösten Encoded-Words (RFC 2047); 8-Bit-Köpfe gelten als UTF-8.</summary>
        public string Header(string name)
        {
            var value = Raw(name);
            if (value == null) return null;
            if (value.Any(c => c > 127)) value = Encoding.UTF8.GetString(Latin1.GetBytes(value));
            value = Regex.Replace(value, @"(\?=)\s+(=\?)", "$1$2");
            return Regex.Replace(value, @"=\?([^?]+)\?([bBqQ])\?([^?]*)\?=", m =>
            {
                var bytes = m.Groups[2].Value.ToUpperInvariant() == "B"
                    ? Convert.FromBase64String(m.Groups[3].Value)
                    : Quoted(m.Groups[3].Value.Replace('_', ' '));
                return Charset(m.Groups[1].Value).GetString(bytes);
            });
        }

        public string Type => (Raw("Content-Type") ?? "text/plain").Split(';')[0].Trim().ToLowerInvariant();

        public string FileName => Param(Raw("Content-Disposition"), "filename") ?? Param(Raw("Content-Type"), "name");

        public byte[] Decoded
        {
            get
            {
                switch ((Raw("Content-Transfer-Encoding") ?? string.Empty).Trim().ToLowerInvariant())
                {
                    case "base64": return Convert.FromBase64String(Regex.Replace(_body, @"\s", string.Empty));
                    case "quoted-printable": return Quoted(_body.Replace("=\n", string.Empty));
                    default: return Latin1.GetBytes(_body);
                }
            }
        }

        public IEnumerable<Mime> Leaves() => Parts.Count == 0 ? new[] { this } : Parts.SelectMany(p => p.Leaves());

        public IEnumerable<Mime> Attachments() => Leaves().Where(p => p.FileName != null);

        /// <summary>Der Text der Nachricht: der erste Textteil, sonst das HTML ohne Tags.</summary>
        public string Text()
        {
            var leaves = Leaves().Where(p => p.FileName == null).ToList();
            var part = leaves.FirstOrDefault(p => p.Type == "text/plain") ?? leaves.FirstOrDefault(p => p.Type == "text/html");
            if (part == null) return string.Empty;
            var text = Charset(Param(part.Raw("Content-Type"), "charset") ?? "utf-8").GetString(part.Decoded);
            if (part.Type == "text/html")
                text = System.Net.WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(text, @"<(br|/p|/div)\b[^>]*>", "\n", RegexOptions.IgnoreCase), "<[^>]*>", string.Empty));
            return text.Trim();
        }

        /// <summary>Das Datum der Kopfzeile „Date“ in Unix-Sekunden, 0 wenn unlesbar.</summary>
        public long Date()
        {
            var value = Regex.Replace(Raw("Date") ?? string.Empty, @"^\s*\w+,|\(.*\)", string.Empty).Trim();
            value = Regex.Replace(value, @"([+-]\d\d)(\d\d)$", "$1:$2");
            DateTimeOffset date;
            return DateTimeOffset.TryParseExact(value, new[] { "d MMM yyyy HH:mm:ss zzz", "d MMM yyyy HH:mm zzz" },
                CultureInfo.InvariantCulture, DateTimeStyles.None, out date) ? date.ToUnixTimeSeconds() : 0;
        }

        private static string Param(string header, string name)
        {
            var match = Regex.Match(header ?? string.Empty, @";\s*" + name + @"=\s*(""([^""]*)""|[^;\s]+)", RegexOptions.IgnoreCase);
            if (!match.Success) return null;
            return match.Groups[2].Success ? match.Groups[2].Value : match.Groups[1].Value;
        }

        private static byte[] Quoted(string text)
        {
            var bytes = new List<byte>();
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '=' && i + 2 < text.Length && Uri.IsHexDigit(text[i + 1]) && Uri.IsHexDigit(text[i + 2]))
                {
                    bytes.Add(Convert.ToByte(text.Substring(i + 1, 2), 16));
                    i += 2;
                }
                else bytes.Add((byte)text[i]);
            }
            return bytes.ToArray();
        }

        private static Encoding Charset(string name)
        {
            try { return Encoding.GetEncoding(name.Trim().Trim('"')); }
            catch (ArgumentException) { return Encoding.UTF8; }
        }
    }
}
