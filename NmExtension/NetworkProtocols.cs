/*
 * Decodes the network header that follows the Ethernet header. GET takes the type from an Ethernet
 * II or SNAP header and parses only type 0x0800, into the IPv4 fields of NetProt_IP. Every other
 * case, including 802.2 without SNAP and a failed IP parse, yields NetProt_Undefined rather than
 * null. NetProt_IP reads from the offset given by the MAC header's _length and sets its own
 * _length from IHL, so transport parsing can start after it. The two ToString methods format the
 * addresses as dotted decimal.
 */
using System;
using System.Reflection;

namespace NdisMonitor {
    public abstract class Network_Protocol : Packet_Part {
        protected Network_Protocol() : base(0) {}

        public static Network_Protocol GET(RawPacket rawPacket, Ethernet_Base macHeader) {
            if ((rawPacket == null) || (macHeader == null) || (rawPacket._data == null)) return null;

            ushort ethernetIIType = 0;
            if (macHeader is Ethernet_II) ethernetIIType = ((Ethernet_II)macHeader)._eType;
            else if (macHeader is Ethernet_SNAP) ethernetIIType = ((Ethernet_SNAP)macHeader)._ethernetIIType;
            else return new NetProt_Undefined();

            switch (ethernetIIType) {
                case 0x0800:
                    NetProt_IP ret = NetProt_IP.GET(rawPacket, macHeader);
                    // Returning an undefined part keeps the packet, because EthernetPacket.GET
                    // drops a frame only when a header is null.
                    if (ret == null) return new NetProt_Undefined();
                    return ret;
                default:
                    return new NetProt_Undefined();
            }
        }
    }

    public class NetProt_Undefined : Network_Protocol {
        public NetProt_Undefined() {
        }
    }

    public enum EIpVersion {IP = 4, ST = 5, SIP = 6, TPIX = 7, PIP = 8, TUBA = 9}
    public enum EIpProtocol {HOPOPT = 0, ICMP = 1, IGMP = 2, GGP = 3, IP = 4, ST = 5, TCP = 6, EGP = 8, IGP = 9, UDP = 17,
                             IPv6 = 41, RSVP = 46, GRE = 47, ESP = 50, AH = 51, ICMPv6 = 58, OSPF = 89, SCTP = 132}
    public enum EIpTosPrecedence {Routine = 0, Priority = 1, Immediate = 2, Flash = 3, Flash_override = 4, 
                                  CRITIC_ECP = 5, Internetwork_control = 6, Network_control = 7}

    [PartInfo("IP Network Protocol header")]
    public class NetProt_IP : Network_Protocol {

        /// <summary>
        /// Version and IHL share byte 0, and the TOS and flag fields share bytes 1 and 6, so
        /// several fields list the same position within the IP header.
        /// </summary>
        [FieldInfo("IP Version", 0, Size=1)]      public EIpVersion _version;
        [FieldInfo("IHL", 0)]                     public byte _ihl;
        [FieldInfo("Tos Precedence", 1, Size=1)]  public EIpTosPrecedence _tosPrec;
        [FieldInfo("Tos Minimize Delay", 1)]      public bool _tosMinimizeDelay;
        [FieldInfo("Tos Maximize Throughput", 1)] public bool _tosMaximizeThroughput;
        [FieldInfo("Tos Maximize Reliability", 1)]public bool _tosMaximizeReliability;
        [FieldInfo("Tos Minimize Monetary Cost", 1)]public bool _tosMinimizeMonetaryCost;
        [FieldInfo("Total Length", 2)]            public ushort _totalLength;
        [FieldInfo("Identification", 4)]          public ushort _identification;
        [FieldInfo("Flags Dont Fragment", 6, Size=1)]public bool _flagsDontFragment;
        [FieldInfo("Flags More Fragments", 6, Size=1)]public bool _flagsMoreFragments;
        [FieldInfo("Fragment Offset", 6)]         public ushort _fragmentOffset;
        [FieldInfo("TTL", 8)]                     public byte _ttl;
        [FieldInfo("Protocol", 9, Size=1)]        public EIpProtocol _protocol;
        [FieldInfo("Hdr Checksum", 10)]           public ushort _hdrChecksum;
        [FieldInfo("Source IP", 12, PrintFn="SrcIPToString")]public uint _srcIP;
        [FieldInfo("Destination IP", 16, PrintFn="DstIPToString")]public uint _dstIP;

        protected NetProt_IP(RawPacket rawPacket, Ethernet_Base macHeader) {

            // Reading starts right after the MAC header, for example at 14 for Ethernet II or 22
            // for SNAP.
            int curEthernetOff = macHeader._length;
            byte bTmp = rawPacket._data[curEthernetOff++];
            _version    = (EIpVersion)(bTmp >> 4);
            _ihl        = (byte)(bTmp & 0xf);
            bTmp = rawPacket._data[curEthernetOff++];
            // The top three bits are precedence and the next four are flags. For a TOS byte of
            // 0xB8, 0xB8 >> 5 is 5 (CRITIC_ECP), and bits 0x10 and 0x08 set minimize delay and
            // maximize throughput.
            _tosPrec                = (EIpTosPrecedence)(bTmp >> 5);
            _tosMinimizeDelay       = ((bTmp & 0x10) != 0);
            _tosMaximizeThroughput  = ((bTmp & 0x08) != 0);
            _tosMaximizeReliability = ((bTmp & 0x04) != 0);
            _tosMinimizeMonetaryCost= ((bTmp & 0x02) != 0);

            _totalLength        = RawPacket.ReadUInt16(rawPacket._data, curEthernetOff);
            curEthernetOff += 2;
            _identification     = RawPacket.ReadUInt16(rawPacket._data, curEthernetOff);
            curEthernetOff += 2;
            ushort s = RawPacket.ReadUInt16(rawPacket._data, curEthernetOff);
            curEthernetOff += 2;
            // For s = 0x4000, Don't Fragment is true, More Fragments is false and the 13-bit
            // offset is 0.
            _flagsDontFragment = ((s & 0x4000) != 0);
            _flagsMoreFragments = ((s & 0x2000) != 0);
            _fragmentOffset     = (ushort)(s & 0x1fff);
            
            _ttl                = rawPacket._data[curEthernetOff++];
            // An unlisted protocol number keeps its value as an unnamed enum value, and the
            // transport parser then treats it as undefined.
            _protocol           = (EIpProtocol)rawPacket._data[curEthernetOff++];
            _hdrChecksum        = RawPacket.ReadUInt16(rawPacket._data, curEthernetOff);
            curEthernetOff += 2;
            _srcIP              = RawPacket.ReadUInt32(rawPacket._data, curEthernetOff);
            curEthernetOff += 4;
            _dstIP              = RawPacket.ReadUInt32(rawPacket._data, curEthernetOff);
            curEthernetOff += 4;  
            // IHL counts 32-bit words, so 5 gives 20 bytes. Larger values include options, which
            // are counted in _length but not decoded.
            _length = _ihl * 4;
        }

        public static NetProt_IP GET(RawPacket rawPacket, Ethernet_Base macHeader) {
            // An out-of-range read in the constructor throws and becomes null here, which
            // Network_Protocol.GET turns into NetProt_Undefined.
            try {
                return new NetProt_IP(rawPacket, macHeader);
            } catch {return null;}
        }

        protected string UIntToIPAddressString(uint ui) {
            string ret = "";
            int    shft = 24;
            for (int i = 0; i < 4; i++) {
                byte b = (byte)((ui >> shft) & 0xff);
                ret += b.ToString() + (i != 3 ? "." : "");
                shft -= 8;
            }
            return ret;
        }
        public string SrcIPToString() {
            return UIntToIPAddressString(_srcIP);
        }
        public string DstIPToString() {
            return UIntToIPAddressString(_dstIP);
        }

    }
}
