/*
 * Decodes the link-layer header at the start of a frame into one of several header classes. GET
 * reads the two bytes at offset 12: values up to 1500 are treated as a length and give an 802.2
 * header, or a SNAP header when bytes 14 to 16 are AA AA 03, and larger values give Ethernet II.
 * Each constructor chains to its base, adds its own bytes to _length and throws if the data is
 * shorter. The final _length is therefore 14, 17 or 22, and later parsers start after it.
 */
using System;
using System.Reflection;

namespace NdisMonitor {
    [PartInfo("Ethernet base header")]
    public abstract class Ethernet_Base : Packet_Part {
		/// <summary>
		/// The positions 0 and 6 match the copies in the constructor, and PrintFn names the
		/// formatting methods below.
		/// </summary>
		[FieldInfo("MAC Dest Address", 0, PrintFn="MacDstToString")]  public byte[] _macDst = new byte[6];
		[FieldInfo("MAC Src Address" , 6, PrintFn="MacSrcToString")]  public byte[] _macSrc = new byte[6];

        /// <summary>
        /// The base covers the two 6-byte addresses, 12 bytes in all, and each derived constructor
        /// adds to that length after this one runs.
        /// </summary>
        protected Ethernet_Base(byte[] data) : base(12) {
            if ((data == null) || (data.Length < _length)) throw new Exception();
            for (int i = 0; i < 6; i++) {
                _macDst[i] = data[i];
                _macSrc[i] = data[i + 6];
            }
        }

        public static Ethernet_Base GET(byte[] data) {
            // 14 bytes is the smallest frame that holds both addresses and the type or length
            // word.
            if ((data == null) || (data.Length < 14)) return null;
            ushort etherType = RawPacket.ReadUInt16(data, 12);
            try {
                // For example, 0x0800 is 2048, above 1500, so it is read as Ethernet II.
                if (etherType <= 1500) {
                    if (data.Length >= 22) {
                        if ((data[14] == 0xaa) &&
                            (data[15] == 0xaa) &&
                            (data[16] == 0x03)) return new Ethernet_SNAP(data);
                    }
                    return new Ethernet_802_2(data);
                } else {
                    return new Ethernet_II(data);
                }
            } catch {return null;}
       }
        protected string MacAddressToString(byte[] addr) {
            if ((addr == null) || (addr.Length != 6)) throw new Exception();
            string ret = "";
            for (int i = 0; i < 6; i++) {
                // "X" gives uppercase hex without padding, so 0x05 becomes "5" and is padded to
                // "05"; six bytes give 12 characters with no separators.
                string s = addr[i].ToString("X");
                if (s.Length == 1) s = "0" + s;
                ret += s;
            }
            return ret;
        }
        public string MacDstToString() {
            return MacAddressToString(_macDst);
        }
       public string MacSrcToString() {
            return MacAddressToString(_macSrc);
        }
   }

    [PartInfo("Ethernet II header")]
    public class Ethernet_II : Ethernet_Base {
		/// <summary>
		/// Position 12 holds the same two bytes that GET read as etherType.
		/// </summary>
		[FieldInfo("Ethertype", 12)]  public ushort _eType = 0;

        internal Ethernet_II(byte[] data) : base(data) {
			_length += 2;
            if ((data == null) || (data.Length < _length)) throw new Exception();
			_eType = RawPacket.ReadUInt16(data, 12);

		}
	}

    [PartInfo("Ethernet 802.3 header")]
    public class Ethernet_802_3 : Ethernet_Base {
		[FieldInfo("Total Packet Len", 12)]  public ushort _totPacketLen = 0;

        internal Ethernet_802_3(byte[] data) : base(data) {
			_length += 2;
            if ((data == null) || (data.Length < _length)) throw new Exception();
			_totPacketLen = RawPacket.ReadUInt16(data, 12);
		}
	}
	
    [PartInfo("Ethernet 802.2 header")]
    public class Ethernet_802_2 : Ethernet_802_3 {
		[FieldInfo("DSAP"   , 14)]              public byte _dSap    = 0;
		[FieldInfo("SSAP"   , 15)]              public byte _sSap    = 0;
		[FieldInfo("Control", 16)]              public byte _control = 0;	
		
		internal Ethernet_802_2(byte[] data) : base(data) {
			_length += 3;
		    if ((data == null) || (data.Length < _length)) throw new Exception();
			_dSap = data[14];
			_sSap = data[15];
			_control = data[16];
		}
	}

	[PartInfo("Ethernet SNAP header")]
	public class Ethernet_SNAP : Ethernet_802_2 {
		[FieldInfo("Initial Bytes", 17)]    public byte[] _snapSubHdrStart = new byte[3];
        [FieldInfo("Ethertype"    , 20)]    public ushort _ethernetIIType  = 0;

		internal Ethernet_SNAP(byte[] data) : base(data) {
			_length += 5;
		    if ((data == null) || (data.Length < _length)) throw new Exception();
			// Throws unless the 802.2 fields hold AA, AA and 03, the same test GET makes before
			// choosing this class.
			if ((_dSap != 0xaa) || (_sSap != 0xaa) || (_control != 0x03)) throw new Exception();
			for (int i = 0; i < 3; i++) _snapSubHdrStart[i] = data[i + 17];
		    // This type, after the three initial SNAP bytes, is what the network parser uses for
		    // SNAP frames.
		    _ethernetIIType = RawPacket.ReadUInt16(data, 20);
		}
	}
}
