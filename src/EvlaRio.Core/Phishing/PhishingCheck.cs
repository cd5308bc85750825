/*
 * Scores an incoming mail for phishing signs. Analyze takes the caller's MailFacts, the own
 * domains and a map of colleague names to addresses, runs a fixed series of checks and collects
 * one German reason text per hit. Header extracts a possibly folded header value, AuthResults
 * reads the receiving server's SPF, DKIM and DMARC verdicts from it, LooksLike compares
 * registrable domains through Site, Skeleton and an edit distance, and LinkProblems scans the
 * anchors of the HTML body. Any hit reported through Bad makes the mail Suspicious. Otherwise a
 * sender from an own domain is rated OwnSender with all reasons dropped, and every other mail is
 * rated Unknown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace EvlaRio.Core.Phishing
{
    /// <summary>
    /// Ergebnis der Prüfung einer eingegangenen Mail: Einstufung und die Gründe dafür.
    /// </summary>
    public sealed class PhishingResult
    {
        /// <summary>
        /// Keeps the enum's default value when Analyze returns early for a mail that has neither a
        /// sender address nor headers.
        /// </summary>
        public PhishingLevel Level { get; set; }
        /// <summary>
        /// Listed in the order the checks ran. It may hold a Reply-To note even when Level is not
        /// Suspicious, because that check does not mark the mail.
        /// </summary>
        public List<string> Reasons { get; } = new List<string>();
    }

    /// <summary>Die Angaben einer Mail, die der Aufrufer für die Prüfung liefert.</summary>
    public sealed class MailFacts
    {
        /// <summary>
        /// Analyze trims and lowercases this value, and DomainOf takes the domain after its last
        /// '@'.
        /// </summary>
        public string SenderAddress { get; set; }
        /// <summary>
        /// Checked against colleague names and searched for an address that differs from
        /// SenderAddress.
        /// </summary>
        public string SenderName    { get; set; }
        /// <summary>Die Kopfzeilen der Nachricht; ausgewertet werden Authentication-Results
        /// und Reply-To.</summary>
        public string Headers       { get; set; }
        /// <summary>
        /// Only its anchor tags are examined, and null or empty gives no link findings.
        /// </summary>
        public string HtmlBody      { get; set; }
    }

    /// <summary>Prüft eine Mail auf Anzeichen von Phishing: fehlgeschlagene Absenderprüfung,
    /// Namen von Kollegen mit fremder Adresse, ähnliche Domains, irreführende Links und
    /// abweichendes Reply-To.</summary>
    public static class PhishingCheck
    {
        /// <summary>Höchstzahl untersuchter Links je Mail.</summary>
        private const int MaxLinks = 300;

        public static PhishingResult Analyze(MailFacts mail,
                                             IEnumerable<string> ownDomains,
                                             IDictionary<string, string> colleagues)
        {
            var result = new PhishingResult();
            // At least an '@' in the sender or some header text is required to run the checks.
            if ((mail.SenderAddress ?? "").IndexOf('@') < 0 && string.IsNullOrWhiteSpace(mail.Headers))
                return result;   // weder Absenderadresse noch Kopfzeilen: nichts zu prüfen

            // Trimmed and lowercased so that lookups match the lowercased sender domain. Null or
            // blank entries are dropped.
            var own = new HashSet<string>(
                (ownDomains ?? Enumerable.Empty<string>()).Select(d => (d ?? "").Trim().ToLowerInvariant())
                                                          .Where(d => d.Length > 0));
            var address = (mail.SenderAddress ?? "").Trim().ToLowerInvariant();
            var domain  = DomainOf(address);
            // Only an exact match counts, so a subdomain of an own domain is not own. LooksLike
            // still reports nothing for it, because it is the same site.
            bool ownAddress = domain.Length > 0 && own.Contains(domain);
            bool suspicious = false;

            // Every check except Reply-To reports through this helper, so any call makes the final
            // level Suspicious.
            void Bad(string reason) { suspicious = true; result.Reasons.Add(reason); }

            // Ergebnisse der Absenderprüfung des empfangenden Servers.
            var auth = AuthResults(mail.Headers);
            // A DMARC failure takes precedence. The SPF branch fires only when SPF failed and DKIM
            // is missing or not 'pass', so a valid signature outweighs an SPF failure.
            if (auth.TryGetValue("dmarc", out var dmarc) && dmarc == "fail")
                Bad("Die Absenderprüfung (DMARC) ist fehlgeschlagen: Die Mail stammt wahrscheinlich nicht von "
                    + (domain.Length > 0 ? domain : "diesem Absender") + ".");
            else if (auth.TryGetValue("spf", out var spf) && spf == "fail"
                  && (!auth.TryGetValue("dkim", out var dkim) || dkim != "pass"))
                Bad("Der Server des Absenders ist für " + (domain.Length > 0 ? domain : "diese Adresse")
                    + " nicht berechtigt (SPF), und die Mail ist nicht signiert.");

            // Der Name eines Kollegen, aber von fremder Adresse.
            var name = Normalize(mail.SenderName);
            if (name.Length >= 4 && colleagues != null)
                foreach (var c in colleagues)
                {
                    var candidate = Normalize(c.Key);
                    // Only colleague names of at least four characters that contain a space are
                    // used, so a single word cannot match inside any display name.
                    if (candidate.Length < 4 || candidate.IndexOf(' ') < 0) continue;
                    // The sender name must equal the colleague name or contain it. For example,
                    // 'head of sales team' contains 'sales team'.
                    if (name != candidate && !name.Contains(candidate)) continue;
                    // If the address matches the mapped one, ignoring case, nothing is reported
                    // for this colleague.
                    if (!string.Equals(c.Value, address, StringComparison.OrdinalIgnoreCase))
                    {
                        Bad("Der Absender nennt sich „" + c.Key + "“, schreibt aber von "
                            + (address.Length > 0 ? address : "einer fremden Adresse")
                            + " statt von " + c.Value + ".");
                        break;
                    }
                }

            // Im Namen steht eine andere Adresse als im Absender.
            var named = Regex.Match(mail.SenderName ?? "", @"[\w.+-]+@[\w-]+(\.[\w-]+)+");
            // An address written inside the display name must equal the real sender address,
            // ignoring case.
            if (named.Success && !string.Equals(named.Value, address, StringComparison.OrdinalIgnoreCase))
                Bad("Im Namen steht " + named.Value + ", die Mail kommt aber von " + address + ".");

            // Eine Domain, die einer eigenen ähnelt, aber nicht eigen ist.
            if (!ownAddress && domain.Length > 0)
                foreach (var o in own)
                    if (LooksLike(domain, o)) { Bad("Die Absender-Domain " + domain
                        + " sieht aus wie Ihre eigene ("+ o +"), ist es aber nicht."); break; }

            // Höchstens zwei Meldungen zu irreführenden Links.
            foreach (var problem in LinkProblems(mail.HtmlBody).Take(2))
                Bad(problem);

            // Antworten gehen an eine andere Domain als die des Absenders.
            var replyTo = Regex.Match(Header(mail.Headers, "Reply-To") ?? "",
                                      @"[\w.+-]+@([\w-]+(\.[\w-]+)+)");
            // Compared by registrable site, so a reply address on a subdomain of the sender's site
            // passes. With an empty sender domain, SameSite is false and any Reply-To address is
            // reported.
            if (replyTo.Success && !SameSite(replyTo.Groups[1].Value.ToLowerInvariant(), domain))
                result.Reasons.Add("Antworten gehen an " + replyTo.Value.ToLowerInvariant()
                    + ", nicht an den Absender.");

            result.Level = suspicious ? PhishingLevel.Suspicious
                                 : ownAddress ? PhishingLevel.OwnSender
                                                   : PhishingLevel.Unknown;
            // For own senders, the only reason that can remain here is the Reply-To note.
            if (result.Level == PhishingLevel.OwnSender) result.Reasons.Clear();
            return result;
        }

        public static string DomainOf(string address)
        {
            var at = (address ?? "").LastIndexOf('@');
            // Trailing '>' is removed so that the form '<user@host>' works. Without an '@' the
            // result is empty, which the checks treat as an unknown domain.
            return at < 0 ? "" : address.Substring(at + 1).Trim().TrimEnd('>').ToLowerInvariant();
        }

        /// <summary>Die Ergebnisse von SPF, DKIM und DMARC aus Authentication-Results; je
        /// Verfahren zählt der erste Eintrag.</summary>
        public static Dictionary<string, string> AuthResults(string headers)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Header returns only the first Authentication-Results header.
            var line = Header(headers, "Authentication-Results");
            if (line == null) return result;
            // Picks up tokens such as 'spf=fail' or 'dkim = pass'. For a repeated method, the
            // first result wins.
            foreach (Match m in Regex.Matches(line, @"\b(spf|dkim|dmarc)\s*=\s*([a-z]+)", RegexOptions.IgnoreCase))
            {
                var method = m.Groups[1].Value.ToLowerInvariant();
                if (!result.ContainsKey(method)) result[method] = m.Groups[2].Value.ToLowerInvariant();
            }
            return result;
        }

        public static string Header(string headers, string name)
        {
            if (string.IsNullOrEmpty(headers)) return null;
            // The name is anchored at a line start and matched case-insensitively. The capture
            // includes any continuation lines that start with a space or tab.
            var m = Regex.Match(headers.Replace("\r\n", "\n"), "^" + Regex.Escape(name) + @":[ \t]*(.*(?:\n[ \t].*)*)",
                                RegexOptions.IgnoreCase | RegexOptions.Multiline);
            // Folded lines are joined with single spaces. The result is null if the header is
            // absent or the headers are empty.
            return m.Success ? Regex.Replace(m.Groups[1].Value, @"\n[ \t]+", " ").Trim() : null;
        }

        /// <summary>Sieht diese Domain wie die eigene aus, ist es aber nicht? Verglichen wird
        /// das erste Label der registrierbaren Domain.</summary>
        public static bool LooksLike(string domain, string own)
        {
            // The same domain or the same registrable site never counts as a look-alike.
            if (domain == own || SameSite(domain, own)) return false;

            var label = Label(domain);
            var mine  = Label(own);
            // Own labels shorter than four characters are skipped.
            if (mine.Length < 4) return false;

            // Gleiches Aussehen (verwechselbare Zeichen, Ziffern, Bindestriche).
            if (Skeleton(label) == Skeleton(mine)) return true;
            if (label.Replace("-", "") == mine.Replace("-", "")) return true;

            // Eigener Name mit angehängtem oder vorangestelltem Zusatz.
            if (mine.Length >= 5 && (label.StartsWith(mine + "-", StringComparison.Ordinal)
                                  || label.EndsWith("-" + mine, StringComparison.Ordinal)))
                return true;

            // Own labels of up to seven characters allow one edit, longer ones allow two. Example:
            // own 'sonnenhof' (9) against 'sonenhoff' gives a length gap of 0 and a distance of 2,
            // so it is a look-alike.
            var tolerance = mine.Length >= 8 ? 2 : 1;
            return Math.Abs(label.Length - mine.Length) <= tolerance
                && Distance(label, mine) <= tolerance;
        }

        /// <summary>Erstes Label der registrierbaren Domain.</summary>
        private static string Label(string domain)
        {
            // Example: 'shop.example.co.uk' gives the site 'example.co.uk' and the label
            // 'example'.
            var host = Site(domain);
            var dot = host.IndexOf('.');
            return dot < 0 ? host : host.Substring(0, dot);
        }

        /// <summary>Registrierbare Domain; bei zweistelliger Länderendung mit co, com, org,
        /// net, gv oder ac davor gehören drei Labels dazu (z. B. wien.gv.at).</summary>
        public static string Site(string host)
        {
            // Leading and trailing dots are removed first. Hosts with at most two labels are
            // returned unchanged. 'a.b.example.co.uk' ends in a two-letter label preceded by 'co',
            // so three labels are kept.
            var parts = (host ?? "").ToLowerInvariant().Trim('.').Split('.');
            if (parts.Length <= 2) return string.Join(".", parts);
            var second = parts[parts.Length - 2];
            bool twoPart = parts[parts.Length - 1].Length == 2
                        && (second == "co" || second == "com" || second == "org" || second == "net"
                         || second == "gv" || second == "ac");
            return string.Join(".", parts.Skip(parts.Length - (twoPart ? 3 : 2)));
        }

        private static bool SameSite(string a, string b)
        {
            // An empty side never matches, so an unknown sender domain matches no site.
            return a.Length > 0 && b.Length > 0 && Site(a) == Site(b);
        }

        private static string Skeleton(string s)
        {
            // Both sides are folded the same way, so 'i' and 'l' compare equal. Example: 'kiwi'
            // and 'klwl' both become 'klwl'. Hyphens are removed.
            var folded = Punycode(s).ToLowerInvariant()
                .Replace("rn", "m").Replace("vv", "w")
                .Replace("0", "o").Replace("1", "l").Replace("i", "l")
                .Replace("3", "e").Replace("5", "s").Replace("-", "");
            var sb = new StringBuilder();
            foreach (var c in folded) sb.Append(ConfusableToLatin(c));
            return sb.ToString();
        }

        /// <summary>Wandelt ein punycodiertes Label wie „xn--…“ in Unicode, damit der
        /// Vergleich sein Aussehen prüft.</summary>
        private static string Punycode(string label)
        {
            if (!label.StartsWith("xn--", StringComparison.OrdinalIgnoreCase)) return label;
            // An undecodable punycode label is compared as it stands.
            try { return new IdnMapping().GetUnicode(label); } catch (ArgumentException) { return label; }
        }

        /// <summary>Bildet kyrillische und griechische Zeichen, die lateinischen gleichen,
        /// auf diese ab.</summary>
        private static char ConfusableToLatin(char c)
        {
            switch (c)
            {
                case 'а': return 'a';
                case 'е': return 'e';
                case 'ο':
                case 'о': return 'o';
                case 'р': return 'p';
                case 'с': return 'c';
                case 'х': return 'x';
                case 'у': return 'y';
                // This character maps to 'l' to agree with the earlier fold of 'i' to 'l'.
                case 'і': return 'l';
                default:  return c;
            }
        }

        private static int Distance(string a, string b)
        {
            // Computes the Levenshtein distance extended by adjacent swaps. For example, 'firma'
            // against 'fimra' is 1.
            var d = new int[a.Length + 1, b.Length + 1];
            for (var i = 0; i <= a.Length; i++) d[i, 0] = i;
            for (var j = 0; j <= b.Length; j++) d[0, j] = j;
            for (var i = 1; i <= a.Length; i++)
                for (var j = 1; j <= b.Length; j++)
                {
                    var cost = a[i - 1] == b[j - 1] ? 0 : 1;
                    d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + cost);
                    // Swapping two neighbouring characters costs one edit instead of two.
                    if (i > 1 && j > 1 && a[i - 1] == b[j - 2] && a[i - 2] == b[j - 1])
                        d[i, j] = Math.Min(d[i, j], d[i - 2, j - 2] + 1);
                }
            return d[a.Length, b.Length];
        }

        private static string Normalize(string s)
        {
            s = Regex.Replace((s ?? "").Trim().Trim('"', '\''), @"\s+", " ").ToLowerInvariant();
            // Cuts everything from the first '<', '(' or '['. For example, '"Sales Team (extern)"'
            // becomes 'sales team'.
            return Regex.Replace(s, @"[<(\[].*$", "").Trim();   // angehängte Adresse o. Ä.
        }


        /// <summary>Links auf nackte IP-Adressen und Links, deren Text eine andere Domain
        /// zeigt als ihr Ziel.</summary>
        public static IEnumerable<string> LinkProblems(string html)
        {
            // Produced lazily. Analyze takes only the first two messages.
            if (string.IsNullOrEmpty(html)) yield break;

            var seen = new HashSet<string>();
            int n = 0;
            // The href must be quoted with the same quote mark at both ends. The text runs up to
            // the first closing anchor tag.
            var anchor = new Regex(@"<a\b[^>]*?\bhref\s*=\s*([""'])(.*?)\1[^>]*>(.*?)</a>",
                                   RegexOptions.IgnoreCase | RegexOptions.Singleline);
            foreach (Match m in anchor.Matches(html))
            {
                // Every anchor counts toward the limit, including those skipped later.
                if (++n > MaxLinks) yield break;
                // Entities such as '&amp;' are decoded first. Relative or unparsable targets are
                // skipped.
                if (!Uri.TryCreate(System.Net.WebUtility.HtmlDecode(m.Groups[2].Value).Trim(),
                                   UriKind.Absolute, out var target)) continue;
                if (target.Scheme != "http" && target.Scheme != "https") continue;
                // IdnHost gives the ASCII form of an internationalised host.
                var host = target.IdnHost.ToLowerInvariant();

                string why = null;
                // Matches a dotted IPv4 form without checking the range of each part.
                if (Regex.IsMatch(host, @"^\d{1,3}(\.\d{1,3}){3}$"))
                    why = "Ein Link führt auf eine nackte IP-Adresse (" + host + ").";
                else
                {
                    var text = System.Net.WebUtility.HtmlDecode(
                        Regex.Replace(m.Groups[3].Value, @"<[^>]+>", "")).Trim();
                    // Link text counts only if all of it is a domain or URL, so text like 'click
                    // here' never triggers a finding.
                    var claim = Regex.Match(text, @"^(?:https?://)?((?:[a-z0-9-]+\.)+[a-z]{2,})(?:[/:?#]\S*)?$",
                                            RegexOptions.IgnoreCase);
                    if (claim.Success)
                    {
                        var shown = claim.Groups[1].Value.ToLowerInvariant();
                        if (!SameSite(shown, host))
                            why = "Ein Link zeigt „" + shown + "“, führt aber zu " + host + ".";
                    }
                }

                // Each message text is yielded at most once.
                if (why != null && seen.Add(why)) yield return why;
            }
        }
    }
}
