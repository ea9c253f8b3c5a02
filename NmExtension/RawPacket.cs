using System;

namespace NdisMonitor
{
	/// <summary>
	/// A captured frame, as its raw bytes; derived classes decode its parts.
	/// </summary>
	public class RawPacket
	{
		public byte[] _data = null;

		public RawPacket(byte[] data) { _data = data; }

		/// <summary>
		/// The base class returns null, which the viewer shows as a packet with no details.
		/// </summary>
		public virtual Packet_Part[] GetParts() { return null; }

		// Network byte order.
		public static ushort ReadUInt16(byte[] data, int offset)
		{
			return (ushort)((data[offset] << 8) | data[offset + 1]);
		}

		public static uint ReadUInt32(byte[] data, int offset)
		{
			// Big-endian, so bytes 0A 00 00 01 give 0x0A000001.
			return ((uint)ReadUInt16(data, offset) << 16) | ReadUInt16(data, offset + 2);
		}

		// Length of the parts before 'part' (all parts when it is null), and of 'part' itself when inclusive.
		public static int GetTotalLength(Packet_Part[] parts, Packet_Part part, bool inclusive)
		{
			int len = 0;
			foreach (Packet_Part p in parts)
			{
				// Parts are matched by reference, not by value.
				if (p == part) return inclusive ? len + p._length : len;
				len += p._length;
			}
			return len;
		}
	}
} //End of namespace
