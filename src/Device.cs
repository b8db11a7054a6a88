/*
 * Plain data holders: Found carries what one scan learned about a single address, Merge copies it
 * into a Device kept per MAC, and Net holds the local address, mask and gateway that bound a scan.
 */
using System;

namespace DalneNia
{
    /// <summary>一覧の1台。MAC で見分ける。</summary>
    class Device
    {
        public string Name = "", Host = "", Ip = "", Mac = "";   // Mac は AA:BB:CC:DD:EE:FF
        public int Rtt = -1;   // ms。-1 は ping に答えなかった
        public DateTime First, Last;
        public bool IsHere, IsNew, IsRouter, IsSelf;
        /// <summary>
        /// Falls back from the user's name to the host name, then to the IP.
        /// </summary>
        public string Label { get { return Name != "" ? Name : Host != "" ? Host : Ip; } }
    }

    /// <summary>1回調べて、1つの住所について分かったこと。</summary>
    class Found
    {
        public string Ip = "", Mac = "", Host = "";
        public int Rtt = -1;
        public bool IsRouter, IsSelf;
    }

    /// <summary>このパソコンがつながっているネットワーク。</summary>
    class Net
    {
        public string Ip = "", Mask = "", Gateway = "";
    }
}
