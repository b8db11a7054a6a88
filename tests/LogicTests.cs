/*
 * Checks Logic without touching the network: the learning window and Merge over three successive
 * scans, a Save and Load round trip, CSV quoting, Ago wording, and Kind with Sorted on hand-built
 * devices. Every test measures time from the fixed T0, and F builds a Found with a fixed Rtt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace DalneNia
{
    public class LogicTests
    {
        static readonly DateTime T0 = new DateTime(2026, 12, 1, 9, 0, 0);

        static Found F(string ip, string mac, string host = "") { return new Found { Ip = ip, Mac = mac, Host = host, Rtt = 3 }; }

        [Fact]
        public void LearnsFirstThenMarksNewOnes()
        {
            var book = new List<Device>();
            Assert.True(Logic.Learning(book, T0));
            var r = F("10.0.0.1", "00:3A:9D:00:00:01"); r.IsRouter = true;
            // During learning both devices are stored, but none comes back as new.
            Assert.Empty(Logic.Merge(book, new List<Found> { r, F("10.0.0.2", "3C:52:82:00:00:02", "pc") }, T0, true));
            Assert.True(book.All(d => !d.IsNew && d.IsHere && d.First == T0));
            // The window ends 30 minutes after the earliest First, strictly: 29 minutes still
            // learns and 30 does not.
            Assert.True(Logic.Learning(book, T0.AddMinutes(29)));

            var now = T0.AddMinutes(30);
            Assert.False(Logic.Learning(book, now));
            // 既知の機器は住所が変わっても新しくならず、名前のない結果で機器の名前を消さない
            var joined = Logic.Merge(book, new List<Found> { r, F("10.0.0.9", "3C:52:82:00:00:02"), F("10.0.0.5", "DA:A1:19:00:00:05", "Pixel-8") }, now, false);
            // Only the unknown MAC is returned, even though the PC moved to another address.
            Assert.Equal(new[] { "DA:A1:19:00:00:05" }, joined.Select(d => d.Mac));
            // The newcomer's First is this scan's time, not the learning start.
            Assert.True(joined[0].IsNew && joined[0].First == now);
            var pc = book.Single(d => d.Mac == "3C:52:82:00:00:02");
            Assert.True(!pc.IsNew && pc.Ip == "10.0.0.9" && pc.Host == "pc" && pc.Last == now && pc.First == T0);
            Assert.True(book.Single(d => d.Mac == r.Mac).IsRouter);

            // 見つからなかった機器は「いない」になり、最後に見た時は残る。2回目で新しい機器は増えない
            Assert.Empty(Logic.Merge(book, new List<Found> { r, F("10.0.0.5", "DA:A1:19:00:00:05") }, now.AddMinutes(10), false));
            Assert.True(!pc.IsHere && pc.Last == now);
            // Three entries, because the repeated router and Pixel MACs update existing devices
            // instead of adding new ones.
            Assert.Equal(3, book.Count);
        }

        [Fact]
        public void BookFileRoundTrip()
        {
            // Last carries 7 ms, so the round trip shows that the "o" format keeps milliseconds;
            // Name has non-ASCII text.
            var d = new Device { Mac = "DA:A1:19:00:00:05", Ip = "10.0.0.5", Name = "妻のスマホ", Host = "Pixel-8", First = T0, Last = T0.AddDays(2).AddMilliseconds(7), IsNew = true };
            // The second device has empty strings, checking that empty fields survive and that "0"
            // reads back as not new.
            var back = Logic.Load(Logic.Save(new List<Device> { d, new Device { Mac = "00:0D:0B:01:02:03", First = T0, Last = T0 } }));
            Assert.Equal(2, back.Count);
            var e = back[0];
            Assert.Equal(new object[] { d.Mac, d.Ip, d.Name, d.Host, d.First, d.Last, true }, new object[] { e.Mac, e.Ip, e.Name, e.Host, e.First, e.Last, e.IsNew });
            Assert.False(back[1].IsNew);
        }

        [Fact]
        public void CsvQuotesFields()
        {
            // The name holds a comma and quotes to force quoting.
            var csv = Logic.Csv(new List<Device> { new Device { Name = "居間, \"大\"", Ip = "10.0.0.4", Mac = "00:0D:0B:01:02:03", First = T0, Last = T0 } });
            var lines = csv.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal("名前,種類,IP,MAC,機器の名前,最初に見た,最後に見た", lines[0]);
            // NAS comes from the MAC prefix table because Host is empty, and the empty host leaves
            // an empty field.
            Assert.Equal("\"居間, \"\"大\"\"\",NAS,10.0.0.4,00:0D:0B:01:02:03,,2026-12-01 09:00,2026-12-01 09:00", lines[1]);
        }

        [Fact]
        public void AgoTexts()
        {
            // 0.5, 5, 150 and 3 days plus 5 minutes hit each branch; 150 minutes checks truncation
            // to 2 hours.
            Assert.Equal(new[] { "いま", "5分前", "2時間前", "3日前" },
                new[] { 0.5, 5, 150, 3 * 1440 + 5 }.Select(m => Logic.Ago(T0, T0.AddMinutes(m))));
        }

        [Fact]
        public void KindAndOrder()
        {
            Func<string, string, Device> d = (host, mac) => new Device { Host = host, Mac = mac };
            // Self wins over the EPSON host, the Pixel host wins over its random MAC, and "00" has
            // no random bit, so "box" gets an empty kind.
            Assert.Equal(new[] { "ルーター", "このパソコン", "プリンター", "ゲーム機", "スマホ", "パソコン", "スマホ？（ランダムな MAC）", "" },
                new[] { new Device { IsRouter = true }, new Device { IsSelf = true, Host = "EPSON1" }, d("EPSON3C4D5E", ""), d("", "98:41:5C:AA:BB:CC"),
                    d("Pixel-8", "DA:A1:19:5E:22:0B"), d("DESKTOP-1", ""), d("", "6E:11:4F:20:9A:77"), d("box", "00:11:22:33:44:55") }.Select(Logic.Kind));

            var book = new List<Device> {
                new Device { Ip = "10.0.0.100", IsHere = true }, new Device { Ip = "10.0.0.38" }, new Device { Ip = "10.0.0.21", IsSelf = true, IsHere = true },
                new Device { Ip = "10.0.0.57", IsNew = true, IsHere = true }, new Device { Ip = "10.0.0.9", IsHere = true }, new Device { Ip = "10.0.0.1", IsRouter = true, IsHere = true } };
            // Router and self come first, then the new .57, then .9 before .100 among present
            // devices, and the absent .38 last.
            Assert.Equal(new[] { "10.0.0.1", "10.0.0.21", "10.0.0.57", "10.0.0.9", "10.0.0.100", "10.0.0.38" }, Logic.Sorted(book).Select(x => x.Ip));
        }
    }
}
