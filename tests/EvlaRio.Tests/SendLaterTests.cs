/*
 * Unit tests for small static helpers: the send-later header, the undo-delay choices, and the
 * summary text, date handling and domain check for vacation notices. Each test calls the helpers
 * directly and needs no stage or portal.
 */
using System;
using System.Linq;
using EvlaRio.Core.Api;
using Xunit;

namespace EvlaRio.Tests
{
    public class SendLaterTests
    {
        [Fact]
        public void HeaderCarriesTimeAndIdBack()
        {
            var id = SendLater.NewId();
            var when = new DateTime(2026, 12, 24, 9, 30, 0);
            var header = SendLater.Header(when, id);
            // The header is the send time in Unix seconds followed by "; id=" and the id. IdOf
            // reads the id back from that form, and gives null for null or for text without an id.
            Assert.Equal(FollowupTimes.ToUnix(when) + "; id=" + id, header);
            Assert.Equal(id, SendLater.IdOf(header));
            Assert.Null(SendLater.IdOf(null));
            Assert.Null(SendLater.IdOf("morgen früh"));
        }

        [Fact]
        public void UndoSecondsAlwaysLandOnAChoice()
        {
            // Negative seconds clamp to zero and oversized ones to the largest choice. A value of
            // 11 becomes 10, so a value between two entries lands on one that is in UndoChoices.
            Assert.Equal(0, SendLater.NormalizeUndo(-3));
            Assert.Equal(SendLater.UndoChoices.Max(), SendLater.NormalizeUndo(999));
            Assert.Equal(10, SendLater.NormalizeUndo(11));
            Assert.All(new[] { 1, 7, 14, 26 }, s => Assert.Contains(SendLater.NormalizeUndo(s), SendLater.UndoChoices));
        }
    }

    public class VacationTextTests
    {
        /// <summary>
        /// A fixed today keeps the state checks independent of the clock.
        /// </summary>
        static readonly DateTime Today = new DateTime(2026, 12, 10);

        static VacationInfo Notice(bool active, string from, string until, bool expired = false)
        {
            return new VacationInfo { Active = active, From = from, Until = until, Expired = expired };
        }

        [Fact]
        public void EachStateAndItsSummary()
        {
            Assert.Equal("Aus", VacationText.Summary(null, Today));
            Assert.Equal(VacationState.Off, VacationText.StateOf(Notice(false, null, "2026-12-20"), Today));
            // When today lies between start and end the notice is on. With a start after today it
            // is planned, and with an end before today it is stale, as it also is when Expired is
            // set without any dates.
            Assert.Equal("An bis 20.12.2026", VacationText.Summary(Notice(true, "2026-12-01", "2026-12-20"), Today));
            Assert.Equal("Geplant ab 15.12.2026 bis 20.12.2026", VacationText.Summary(Notice(true, "2026-12-15", "2026-12-20"), Today));
            Assert.Equal(VacationState.Stale, VacationText.StateOf(Notice(true, null, "2026-12-09"), Today));
            Assert.Equal("Abgelaufen am 09.12.2026 – noch eingeschaltet", VacationText.Summary(Notice(true, null, "2026-12-09"), Today));
            Assert.Equal(VacationState.Stale, VacationText.StateOf(Notice(true, null, null, expired: true), Today));
        }

        [Fact]
        public void DatesRoundTripAndDomainCheck()
        {
            Assert.Equal("2026-02-28", VacationText.FormatDate(VacationText.ParseDate("2026-02-28")));
            Assert.Null(VacationText.ParseDate("28.02.2026"));
            Assert.Null(VacationText.FormatDate(null));
            Assert.Equal("firma.de", VacationText.DomainOf("Anna@Firma.DE"));
            Assert.True(VacationText.IsDomainAddress("bernd@FIRMA.de", "firma.de"));
            // The domain must match in full, ignoring case, so a longer domain that only begins
            // with it fails, as do a list of addresses and an empty domain.
            Assert.False(VacationText.IsDomainAddress("bernd@firma.de.evil.com", "firma.de"));
            Assert.False(VacationText.IsDomainAddress("a@firma.de, b@firma.de", "firma.de"));
            Assert.False(VacationText.IsDomainAddress("bernd@firma.de", ""));
        }
    }
}
