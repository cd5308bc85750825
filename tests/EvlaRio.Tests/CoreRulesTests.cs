/*
 * Unit tests for Core rules that need neither Outlook nor a server. They cover phishing levels
 * from the sender, headers and links, and the conversion of recurrences and contacts to and from
 * Outlook form. They also cover the file-list check for add-in updates and which Outlook sync-log
 * errors count as harmless. Each test calls static methods directly with fixed inputs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvlaRio.Core.Api;
using EvlaRio.Core.Phishing;
using EvlaRio.Core.Sync;
using EvlaRio.Core.Update;
using Xunit;

namespace EvlaRio.Tests
{
    public class PhishingCheckTests
    {
        /// <summary>
        /// Senders from these domains count as own.
        /// </summary>
        static readonly string[] Own = { "firma.de" };
        /// <summary>
        /// Known colleague names with their addresses, so that a known name on a foreign address
        /// can be spotted.
        /// </summary>
        static readonly Dictionary<string, string> Colleagues = new Dictionary<string, string> { { "Anna Berger", "anna@firma.de" } };

        /// <summary>
        /// Builds MailFacts from whichever parts are given and returns only the level.
        /// </summary>
        static PhishingLevel Level(string address, string name = null, string headers = null, string html = null)
        {
            var facts = new MailFacts { SenderAddress = address, SenderName = name, Headers = headers, HtmlBody = html };
            return PhishingCheck.Analyze(facts, Own, Colleagues).Level;
        }

        [Fact]
        public void LevelsFollowTheSignals()
        {
            // Own domain together with the matching colleague name gives OwnSender.
            Assert.Equal(PhishingLevel.OwnSender, Level("anna@firma.de", "Anna Berger"));
            // A foreign sender with no warning signal stays Unknown rather than Suspicious.
            Assert.Equal(PhishingLevel.Unknown, Level("info@lieferant.com", "Lieferant"));
            // dmarc=fail is expected to be enough, even though spf passes.
            Assert.Equal(PhishingLevel.Suspicious, Level("info@lieferant.com", null, "Authentication-Results: mx; spf=pass; dmarc=fail"));
            // A colleague's name on a foreign free-mail address.
            Assert.Equal(PhishingLevel.Suspicious, Level("anna.berger@gmail.com", "Anna Berger"));
            // flrma.de differs from the own firma.de by a single letter.
            Assert.Equal(PhishingLevel.Suspicious, Level("it@flrma.de", "IT"));
            // The link text shows one domain while the href leads to another.
            Assert.Equal(PhishingLevel.Suspicious, Level("news@shop.com", null, null, "<a href=\"https://evil.example.net/x\">www.sparkasse.de</a>"));
        }
    }

    public class OutlookMappingTests
    {
        [Fact]
        public void WeeklySeriesGoesOutAndBack()
        {
            var zone = TimeZoneInfo.Utc;
            // Until is a Unix time from a UTC date; with the UTC zone, no offset can shift the end
            // date on the round trip.
            var until = OutlookMapping.ToUnix(new DateTime(2027, 3, 1, 9, 0, 0, DateTimeKind.Utc));
            var series = new Recurrence { Type = "weekly", Interval = 2, Days = new List<string> { "mo", "we" }, Until = until };
            var pattern = OutlookMapping.ToOutlook(series, zone);
            // Type 1 is Outlook's weekly recurrence.
            Assert.Equal(1, pattern.Type);
            // In Outlook's day mask Sunday is 1, Monday 2, Tuesday 4 and Wednesday 8, so mo and we
            // give 2|8 = 10.
            Assert.Equal(2 | 8, pattern.DayOfWeekMask);
            // A set Until must become an end date, so NoEndDate is false.
            Assert.False(pattern.NoEndDate);
            // The 9-hour time of day matches the time in Until, so the round trip is expected to
            // give back the same Unix value.
            var back = OutlookMapping.FromOutlook(pattern, TimeSpan.FromHours(9), zone);
            Assert.Equal(new[] { "mo", "we" }, back.Days);
            Assert.Equal(2, back.Interval);
            Assert.Equal(until, back.Until);
        }

        [Fact]
        public void ContactIsCleaned()
        {
            // Clean is expected to trim names, fold addresses that differ only in case into one
            // lower-case address, drop entries without a mail form, strip the symbol and trailing
            // space from phone numbers and clear a two-digit number.
            var clean = OutlookMapping.Clean(new Contact
            {
                FirstName = "  Eva ",
                Emails = new List<string> { "EVA@Firma.de", "eva@firma.de", "kein-mail" },
                Phones = new Phones { Business = "+49 (30) 1234-56 ☎", Mobile = "12" },
            });
            Assert.Equal("Eva", clean.FirstName);
            Assert.Equal(new[] { "eva@firma.de" }, clean.Emails);
            Assert.Equal("+49 (30) 1234-56", clean.Phones.Business);
            Assert.Equal("", clean.Phones.Mobile);
            // A contact without any name gets "(ohne Namen)" as its display name.
            Assert.Equal("(ohne Namen)", OutlookMapping.Clean(new Contact()).DisplayName);
        }
    }

    public class AddinUpdateTests
    {
        [Fact]
        public void FileListIsTakenOnlyWhenSafe()
        {
            var version = new Version(1, 0, 1, 0);
            // The manifest plus one file in the folder named for version 1.0.1.0.
            var good = "EvlaRio.Outlook.vsto\nApplication Files/EvlaRio.Outlook_1_0_1_0/EvlaRio.Outlook.dll.deploy\n";
            Assert.Equal(2, AddinUpdate.Files(good, version).Count);
            // A single path that climbs out with .. rejects the whole list, not just that line.
            Assert.Null(AddinUpdate.Files(good + "Application Files/EvlaRio.Outlook_1_0_1_0/../../evil.dll\n", version));
            // A list holding only the manifest and no files of the version is rejected as well.
            Assert.Null(AddinUpdate.Files("EvlaRio.Outlook.vsto\n", version));
        }
    }

    public class SyncLogFilterTests
    {
        [Fact]
        public void OnlyToleratedCodesAreHarmless()
        {
            Assert.True(SyncLogFilter.IsSyncLog("Synchronisierungsprotokoll: 10.12.2026"));
            // Code 8004DF03-0-0-560 is tolerated for a folder under \\Shared\.
            Assert.True(SyncLogFilter.IsHarmless("Ordner „\\\\Shared\\team@firma.de“\nFehler [8004DF03-0-0-560]"));
            // The same code on the inbox folder is not harmless.
            Assert.False(SyncLogFilter.IsHarmless("Ordner „Posteingang“\nFehler [8004DF03-0-0-560]"));
            // A code outside the tolerated ones is not harmless.
            Assert.False(SyncLogFilter.IsHarmless("Fehler [80040115]"));
        }
    }
}
