/*
 * Decodes the transport header that follows the network header. GET looks only at the last header
 * passed in. When that header is a NetProt_IP whose protocol is ICMP, TCP or UDP, the matching
 * class reads its fields from the offset RawPacket.GetTotalLength returns for the preceding
 * headers and sets _length to the header size. Any other protocol, a non-IP network header or a
 * parse that throws gives TranProt_Undefined. Null comes back only when the arguments or the last
 * header are missing. Each concrete class is built through its static GET, which turns constructor
 * exceptions into null.
 */
using System;
using System.Reflection;

namespace NdisMonitor {
    public abstract class Transport_Protocol : Packet_Part {
        protected Transport_Protocol() : base(0) {}

        public static Transport_Protocol GET(RawPacket rawPacket, Packet_Part[] precParts) {
            if ((rawPacket == null) || (precParts == null) || (rawPacket._data == null) || (precParts.Length == 0)) return null;
            // Only the last header is inspected, so callers must pass the headers in wire order
            // with the network header last.
            Packet_Part lastPart = precParts[precParts.Length-1];
            if (lastPart == null) return null;
            EIpProtocol netProtType;
            if (lastPart is NetProt_IP) netProtType = ((NetProt_IP)lastPart)._protocol;
            else return new TranProt_Undefined();

            Transport_Protocol ret = null;
            switch (netProtType) {
                case EIpProtocol.ICMP : ret = TranProt_ICMP.GET(rawPacket, precParts); break;
                case EIpProtocol.TCP  : ret = TranProt_TCP.GET(rawPacket, precParts) ; break;
                case EIpProtocol.UDP  : ret = TranProt_UDP.GET(rawPacket, precParts) ; break;
                // Protocols without a parser here are reported as undefined without trying to read
                // any bytes.
                default               : return new TranProt_Undefined();
            }
            // A failed parse of a known protocol is reported as undefined rather than null, so
            // EthernetPacket.GET still keeps the packet.
            if (ret == null) ret = new TranProt_Undefined();
            return ret;
        }
    }

    public class TranProt_Undefined : Transport_Protocol {
        public TranProt_Undefined() {}
    }


    /// <summary>
    /// The values are ICMP type numbers; gaps such as 1, 2 and 7 have no name, but any byte still
    /// casts without error.
    /// </summary>
    public enum EIcmpType {echo_reply                   =0  , destination_unreachable=3  , source_quench=4  , redirect=5 ,
                            alternate_host_address      =6  , echo_request           =8  , router_advertisement=9 , router_solicitation=10 ,
                            time_exceeded               =11 , parameter_problem      =12 , timestamp_request=13   , timestamp_reply       =14 ,
                            information_request         =15 , information_reply      =16 , address_mask_request=17, address_mask_reply    =18 ,
                            traceroute                  =30 , conversion_error       =31 , mobile_host_redirect=32 , ipv6_where_are_you   =33 , 
                            ipv6_i_am_here              =34 , mobile_registration_request=35, mobile_registration_reply=36, domain_name_request=37 ,
                            domain_name_reply           =38 , skip_algorithm_discovery_protocol=39, photuris_security_failures=40
    }

    [PartInfo("ICMP Transport Protocol header")]
    public class TranProt_ICMP: Transport_Protocol {
        [FieldInfo("Type",         0, Size=1  ) ]   public EIcmpType _type;
        [FieldInfo("Code",         1          ) ]   public byte _code;
        [FieldInfo("Hdr Checksum", 2          ) ]   public ushort _hdrChecksum;

        protected TranProt_ICMP(RawPacket rawPacket, Packet_Part[] precParts) {
            // Type and code are single bytes at positions 0 and 1 and the checksum follows. Only
            // these four bytes are decoded, so _length is 4 and the rest of the message is not
            // parsed.
            int curEthernetOff = RawPacket.GetTotalLength(precParts, null, true);
            _type  = (EIcmpType)rawPacket._data[curEthernetOff++];
            _code  = rawPacket._data[curEthernetOff++];
            _hdrChecksum = RawPacket.ReadUInt16(rawPacket._data, curEthernetOff); curEthernetOff+=2;
            _length = 4; 
        }

        public static TranProt_ICMP GET(RawPacket rawPacket, Packet_Part[] precParts) {
           // An out-of-range read throws and becomes null, which Transport_Protocol.GET replaces
           // with TranProt_Undefined.
           try {
               return new TranProt_ICMP(rawPacket, precParts);
            } catch {return null;}
        }
    }

    [PartInfo("TCP Transport Protocol header")]
    public class TranProt_TCP: Transport_Protocol {
        [FieldInfo("Source Port",     0)]            public ushort _srcPort;
        [FieldInfo("Destination Port",2)]            public ushort _dstPort;
        [FieldInfo("Sequence Number", 4)]            public uint _sequenceNum;
        [FieldInfo("ACK Number",      8)]            public uint _ackNum;
        /// <summary>
        /// Data offset, reserved bits, NS and the control flags share the 16-bit word at positions
        /// 12 and 13, so these fields repeat those positions.
        /// </summary>
        [FieldInfo("Data Offset",     12)]           public byte _dataOff;
        [FieldInfo("Reserved",        12)]           public byte _reserved;
        [FieldInfo("ECN NS",          12)]           public bool _ecnNS;
        [FieldInfo("ECN CWR",         13)]           public bool _ecnCWR;
        [FieldInfo("ECN ECE",         13)]           public bool _ecnECE;
        [FieldInfo("Control URG",     13)]           public bool _controlURG;
        [FieldInfo("Control ACK",     13)]           public bool _controlACK;
        [FieldInfo("Control PSH",     13)]           public bool _controlPSH;
        [FieldInfo("Control RST",     13)]           public bool _controlRST;
        [FieldInfo("Control SYN",     13)]           public bool _controlSYN;
        [FieldInfo("Control FIN",     13)]           public bool _controlFIN;
        [FieldInfo("Window",          14)]           public ushort _window;
        [FieldInfo("Check Sum",       16)]           public ushort _checkSum;
        [FieldInfo("Urgent Pointer",  18)]           public ushort _urgentPtr;

        protected TranProt_TCP(RawPacket rawPacket, Packet_Part[] precParts) {
            int curEthernetOff = RawPacket.GetTotalLength(precParts, null, true);
            _srcPort = RawPacket.ReadUInt16(rawPacket._data, curEthernetOff); curEthernetOff+=2;
            _dstPort = RawPacket.ReadUInt16(rawPacket._data, curEthernetOff); curEthernetOff+=2;
            _sequenceNum = RawPacket.ReadUInt32(rawPacket._data, curEthernetOff); curEthernetOff+=4;
            _ackNum = RawPacket.ReadUInt32(rawPacket._data, curEthernetOff); curEthernetOff+=4;
            // The word is split top-down into 4 bits of data offset, 3 reserved bits, then NS and
            // the eight one-bit flags from CWR to FIN. For s = 0x5012 the data offset is 5, bits
            // 0x10 and 0x02 set ACK and SYN, and all other flags are false.
            int s = RawPacket.ReadUInt16(rawPacket._data, curEthernetOff); curEthernetOff+=2;
            _dataOff = (byte)(s >> 12);
            _reserved =   (byte)((s >> 9) & 0x07);
            _ecnNS =  (((s >> 8) & 0x01) != 0);
            _ecnCWR = (((s >> 7) & 0x01) != 0);
            _ecnECE = (((s >> 6) & 0x01) != 0);
            _controlURG = (((s >> 5) & 0x01) != 0);
            _controlACK = (((s >> 4) & 0x01) != 0);
            _controlPSH = (((s >> 3) & 0x01) != 0);
            _controlRST = (((s >> 2) & 0x01) != 0);
            _controlSYN = (((s >> 1) & 0x01) != 0);
            _controlFIN = (((s >> 0) & 0x01) != 0);
            _window = RawPacket.ReadUInt16(rawPacket._data, curEthernetOff); curEthernetOff+=2;
            _checkSum = RawPacket.ReadUInt16(rawPacket._data, curEthernetOff); curEthernetOff+=2;
            _urgentPtr = RawPacket.ReadUInt16(rawPacket._data, curEthernetOff); curEthernetOff+=2;
            // Data offset counts 32-bit words, so 5 gives 20 bytes. Larger values cover options,
            // which are included in _length but not decoded.
            _length = _dataOff * 4;
        }

        public static TranProt_TCP GET(RawPacket rawPacket, Packet_Part[] precParts) {
           // A short packet throws on one of the reads and yields null, which the caller turns
           // into an undefined transport part.
           try {
               return new TranProt_TCP(rawPacket, precParts);
            } catch {return null;}
        }
    }

    [PartInfo("UDP Transport Protocol header")]
    public class TranProt_UDP: Transport_Protocol {
        [FieldInfo("Source Port",   0)]  public ushort _srcPort;
        [FieldInfo("Destination Port",2)]public ushort _dstPort;
        [FieldInfo("Packet Length",   4)]public ushort _packetLength;
        [FieldInfo("Check Sum",       6)]public ushort _checkSum;

        protected TranProt_UDP(RawPacket rawPacket, Packet_Part[] precParts) {
            int curEthernetOff = RawPacket.GetTotalLength(precParts, null, true);
            _srcPort = RawPacket.ReadUInt16(rawPacket._data, curEthernetOff); curEthernetOff+=2;
            _dstPort = RawPacket.ReadUInt16(rawPacket._data, curEthernetOff); curEthernetOff+=2;
            _packetLength = RawPacket.ReadUInt16(rawPacket._data, curEthernetOff); curEthernetOff+=2;
            _checkSum = RawPacket.ReadUInt16(rawPacket._data, curEthernetOff); curEthernetOff+=2;
            // The UDP header is eight bytes, so _length is fixed rather than taken from
            // _packetLength, which counts the header plus the payload.
            _length = 8;
        }

        public static TranProt_UDP GET(RawPacket rawPacket, Packet_Part[] precParts) {
           // As with ICMP and TCP, any exception during parsing becomes null, and the caller
           // substitutes TranProt_Undefined.
           try {
               return new TranProt_UDP(rawPacket, precParts);
            } catch {return null;}
        }
    }
}
