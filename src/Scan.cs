/*
 * Finds the active IPv4 network, then probes each host address in it, at most a /24, with ARP, and
 * for each address that answers also pings and looks up the name. Run starts one background thread
 * per address, collects Found results under a lock, reports progress as each thread finishes, and
 * returns the results sorted by address. Addresses without an ARP reply are left out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;

namespace DalneNia
{
    /// <summary>ネットワークに触るのはここだけ。同じネットワークの住所に ARP と ping を1回ずつ。</summary>
    static class Scan
    {
        /// <summary>いまつながっているネットワーク。なければ null。</summary>
        public static Net Current()
        {
            foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Takes the first interface that is up, not loopback, and has both an IPv4 address
                // and an IPv4 gateway.
                if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                var p = ni.GetIPProperties();
                var a = p.UnicastAddresses.FirstOrDefault(u => u.Address.AddressFamily == AddressFamily.InterNetwork);
                var g = p.GatewayAddresses.FirstOrDefault(u => u.Address.AddressFamily == AddressFamily.InterNetwork);
                if (a != null && g != null) return new Net { Ip = a.Address.ToString(), Mask = a.IPv4Mask.ToString(), Gateway = g.Address.ToString() };
            }
            return null;
        }

        [DllImport("iphlpapi.dll", ExactSpelling = true)]
        static extern int SendARP(uint dest, uint src, byte[] mac, ref uint len);

        /// <summary>
        /// Num gives the address as a host-order number, so masking and adding one steps through
        /// addresses; Dot turns such a number back into dotted text.
        /// </summary>
        static uint Num(string ip) { return (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(IPAddress.Parse(ip).GetAddressBytes(), 0)); }
        static string Dot(uint v) { return new IPAddress(BitConverter.GetBytes((uint)IPAddress.HostToNetworkOrder((int)v))).ToString(); }

        /// <summary>ネットワークの住所をみな調べる。広くても、自分の入る /24 の254個まで。</summary>
        public static List<Found> Run(Net n, Action<int, int> progress)
        {
            var mask = Math.Max(Num(n.Mask), 0xFFFFFF00u);
            var first = (Num(n.Ip) & mask) + 1;
            var ips = Enumerable.Range(0, (int)(~mask) - 1).Select(i => Dot(first + (uint)i)).ToList();
            var found = new List<Found>();
            int done = 0;
            // One thread an address, so every ARP waits at the same time and a /24 takes seconds.
            var ts = ips.Select(ip => new Thread(() =>
            {
                var f = One(ip, n);
                lock (found) if (f != null) found.Add(f);
                // Called on the worker threads, concurrently, with the count of finished addresses
                // and the total.
                progress(Interlocked.Increment(ref done), ips.Count);
            }) { IsBackground = true }).ToList();
            ts.ForEach(t => t.Start());
            ts.ForEach(t => t.Join());
            // Threads add results in finish order, so the numeric sort happens here.
            return found.OrderBy(f => Num(f.Ip)).ToList();
        }

        static Found One(string ip, Net n)
        {
            var a = IPAddress.Parse(ip); var mac = new byte[6]; uint len = 6;
            // The address bytes are passed in network order; a nonzero result means no reply, and
            // the address is dropped.
            if (SendARP(BitConverter.ToUInt32(a.GetAddressBytes(), 0), 0, mac, ref len) != 0) return null;
            var f = new Found { Ip = ip, Mac = string.Join(":", mac.Select(b => b.ToString("X2"))), IsSelf = ip == n.Ip, IsRouter = ip == n.Gateway };
            // Rtt stays -1 when the ping fails, throws, or gets no reply within 1000 ms.
            try { using (var p = new Ping()) { var r = p.Send(ip, 1000); if (r.Status == IPStatus.Success) f.Rtt = (int)r.RoundtripTime; } }
            catch (Exception) { }
            // Only the first label of the name is kept; if the lookup fails or just returns the
            // address, Host stays empty.
            try { var h = Dns.GetHostEntry(a).HostName; if (h != ip) f.Host = h.Split('.')[0]; }
            catch (Exception) { }
            return f;
        }
    }
}
