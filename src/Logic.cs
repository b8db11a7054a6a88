/*
 * Keeps the device book in a List<Device>: Merge folds each scan's results into it by MAC,
 * Learning decides whether newcomers count as new, and Save and Load turn the book into
 * tab-separated text and back. Sorted gives the display order that Csv also uses, while Kind, Ago,
 * Notice and LogLine produce display and log text from single devices.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DalneNia
{
    /// <summary>画面を持たない決まりごと。一覧の合わせ方、ファイル、表示の文字。</summary>
    static class Logic
    {
        /// <summary>最初に見た機器から30分たつまでは、いつもの機器を覚える時間。</summary>
        public static bool Learning(List<Device> book, DateTime now)
        {
            // True on an empty book; otherwise the 30 minutes run from the earliest First, so with
            // First at 9:00 the answer is true at 9:29 and false from 9:30 on.
            return book.Count == 0 || now - book.Min(d => d.First) < TimeSpan.FromMinutes(30);
        }

        /// <summary>調べた結果を一覧に合わせ、新しく来た機器を返す。</summary>
        public static List<Device> Merge(List<Device> book, List<Found> found, DateTime now, bool learning)
        {
            var joined = new List<Device>();
            // Cleared first so any device missing from this scan ends up not here, while its Last
            // keeps the time it was last seen.
            foreach (var d in book) d.IsHere = false;
            foreach (var f in found)
            {
                // Matching is by MAC alone, so a device that changes IP stays one entry, and a MAC
                // repeated within found updates the entry created for its first occurrence.
                var d = book.FirstOrDefault(x => x.Mac == f.Mac);
                if (d == null)
                {
                    // Devices first seen while learning are stored but never flagged new or
                    // returned.
                    d = new Device { Mac = f.Mac, First = now, IsNew = !learning };
                    book.Add(d);
                    if (d.IsNew) joined.Add(d);
                }
                d.Ip = f.Ip; d.Rtt = f.Rtt; d.IsRouter = f.IsRouter; d.IsSelf = f.IsSelf;
                // An empty host from a failed lookup must not wipe a name found earlier.
                if (f.Host != "") d.Host = f.Host;
                d.Last = now; d.IsHere = true;
            }
            return joined;
        }

        // 1行1台、タブ区切り: MAC IP 名前 機器の名前 最初 最後 新しい
        public static string Save(List<Device> book)
        {
            // Field order must match Load; the "o" format keeps sub-second time and the DateTime
            // kind, so dates read back exactly.
            return string.Concat(book.Select(d => string.Join("\t", d.Mac, d.Ip, d.Name, d.Host,
                d.First.ToString("o"), d.Last.ToString("o"), d.IsNew ? "1" : "0") + "\r\n"));
        }

        public static List<Device> Load(string text)
        {
            Func<string, DateTime> date = s => DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            // Splitting on \n and trimming \r accepts both line endings; blank lines are skipped
            // and the seven fields are read by position.
            return text.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l != "").Select(l => l.Split('\t'))
                .Select(p => new Device { Mac = p[0], Ip = p[1], Name = p[2], Host = p[3], First = date(p[4]), Last = date(p[5]), IsNew = p[6] == "1" })
                .ToList();
        }

        public static string Csv(List<Device> book)
        {
            // A field holding a comma, quote or line break is wrapped in quotes with inner quotes
            // doubled, so 居間, "大" becomes "居間, ""大""".
            Func<string, string> q = s => s.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";
            return "名前,種類,IP,MAC,機器の名前,最初に見た,最後に見た\r\n" + string.Concat(Sorted(book).Select(d => string.Join(",",
                new[] { d.Name, Kind(d), d.Ip, d.Mac, d.Host, d.First.ToString("yyyy-MM-dd HH:mm"), d.Last.ToString("yyyy-MM-dd HH:mm") }.Select(q)) + "\r\n"));
        }

        /// <summary>ルーター、このパソコン、新しい機器、いる機器、いない機器の順。中は IP の順。</summary>
        public static List<Device> Sorted(List<Device> book)
        {
            return book.OrderBy(d => d.IsRouter ? 0 : d.IsSelf ? 1 : d.IsNew ? 2 : d.IsHere ? 3 : 4)
                .ThenBy(d => string.Concat(d.Ip.Split('.').Select(p => p.PadLeft(3, '0')))).ToList();
        }

        // 機器の名前に入る言葉と、MAC の先頭（メーカー）から種類を当てる
        static readonly string[][] Words = {
            new[] { "プリンター", "printer", "epson", "canon", "brother" },
            new[] { "テレビ", "tv", "bravia", "regza", "aquos", "viera" },
            new[] { "NAS", "nas", "landisk", "synology", "qnap" },
            new[] { "タブレット", "ipad", "tablet" },
            new[] { "スマホ", "iphone", "android", "pixel", "galaxy", "xperia" },
            new[] { "ゲーム機", "switch", "nintendo", "playstation", "xbox" },
            new[] { "パソコン", "desktop", "laptop", "macbook", "imac", "pc" },
        };
        /// <summary>
        /// Keys are the first three octets written as Device.Mac writes them, uppercase with
        /// colons, which is why Kind looks up the first eight characters.
        /// </summary>
        static readonly Dictionary<string, string> Makers = new Dictionary<string, string> {
            { "00:3A:9D", "ルーター" }, { "64:EB:8C", "プリンター" }, { "04:5D:4B", "テレビ" },
            { "00:0D:0B", "NAS" }, { "98:41:5C", "ゲーム機" },
        };

        public static string Kind(Device d)
        {
            if (d.IsRouter) return "ルーター";
            if (d.IsSelf) return "このパソコン";
            var host = d.Host.ToLowerInvariant();
            // The first element of each row is the label to return and the rest are lowercase
            // substrings; rows are tried in table order, so a host matching two rows takes the
            // earlier one.
            var w = Words.FirstOrDefault(k => k.Skip(1).Any(host.Contains));
            if (w != null) return w[0];
            string maker;
            if (d.Mac.Length >= 8 && Makers.TryGetValue(d.Mac.Substring(0, 8), out maker)) return maker;
            // 2文字目が 2, 6, A, E の MAC は機器が作ったもの。いまはスマホがよく使う
            int b;
            // Tests bit 1 of the first octet: "DA" is 11011010, so the bit is set, while "00" has
            // it clear.
            if (d.Mac.Length >= 2 && int.TryParse(d.Mac.Substring(0, 2), NumberStyles.HexNumber, null, out b) && (b & 2) != 0) return "スマホ？（ランダムな MAC）";
            return "";
        }

        public static string Ago(DateTime t, DateTime now)
        {
            // Each step truncates, so 150 minutes is 2.5 hours and prints as 2 hours; anything
            // under a minute, including a t later than now, gives "いま".
            var s = now - t;
            if (s.TotalMinutes < 1) return "いま";
            if (s.TotalHours < 1) return (int)s.TotalMinutes + "分前";
            if (s.TotalDays < 1) return (int)s.TotalHours + "時間前";
            return (int)s.TotalDays + "日前";
        }

        public static string Notice(List<Device> joined)
        {
            // Labels are joined with the Japanese comma, in the order of joined.
            return "新しい機器が " + joined.Count + " 台つながりました: " + string.Join("、", joined.Select(d => d.Label));
        }

        public static string LogLine(DateTime now, string what, Device d)
        {
            // Tab-separated, with the time to the minute and the Kind label as the last field.
            return string.Join("\t", now.ToString("yyyy-MM-dd HH:mm"), what, d.Label, d.Ip, d.Mac, Kind(d));
        }
    }
}
