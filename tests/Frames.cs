/*
 * Builds test frames by nesting one builder's output in another, so UdpFrame is Ethernet(Ip(Udp)).
 * Multi-byte header fields are written high byte first, while Record writes through BinaryWriter
 * in its little-endian order.
 */
using System;
using System.IO;
using Xunit;

// The capture and the windows share one native capture state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NdisMonitor.Tests
{
	// Builds frames byte by byte for the tests.
	static class Frames
	{
		/// <summary>
		/// The destination MAC is A0..A5 and the source B0..B5; the type goes in bytes 12 and 13,
		/// so 0x0800 is written as 08 00.
		/// </summary>
		public static byte[] Ethernet(ushort etherType, byte[] payload)
		{
			byte[] f = new byte[14 + payload.Length];
			for (int i = 0; i < 6; i++) { f[i] = (byte)(0xA0 + i); f[6 + i] = (byte)(0xB0 + i); }
			f[12] = (byte)(etherType >> 8); f[13] = (byte)etherType;
			payload.CopyTo(f, 14);
			return f;
		}

		public static byte[] Ip(byte protocol, byte[] src, byte[] dst, byte[] payload)
		{
			byte[] p = new byte[20 + payload.Length];
			// 0x45 is IPv4 with a 20-byte header, the total length covers header and payload, and
			// 64 is the TTL.
			p[0] = 0x45; p[2] = (byte)(p.Length >> 8); p[3] = (byte)p.Length; p[6] = 0x40; p[8] = 64; p[9] = protocol;
			src.CopyTo(p, 12); dst.CopyTo(p, 16);
			payload.CopyTo(p, 20);
			return p;
		}

		public static byte[] Udp(ushort srcPort, ushort dstPort, int dataLen)
		{
			byte[] u = new byte[8 + dataLen];
			u[0] = (byte)(srcPort >> 8); u[1] = (byte)srcPort; u[2] = (byte)(dstPort >> 8); u[3] = (byte)dstPort;
			u[4] = (byte)(u.Length >> 8); u[5] = (byte)u.Length;
			return u;
		}

		// A packet set record, as NEXT_PACKET.Serialize writes it.
		public static void Record(BinaryWriter w, uint serial, byte direction, byte[] frame)
		{
			// Each record puts 18 bytes of fields before the frame, so a 46-byte frame takes 64
			// bytes.
			w.Write(0u); w.Write((byte)0); w.Write(1u); w.Write(serial); w.Write(direction);
			w.Write((uint)frame.Length); w.Write(frame);
		}

		public static byte[] UdpFrame(ushort srcPort, ushort dstPort, byte[] dstIp)
		{
			return Ethernet(0x0800, Ip(17, new byte[] {10, 0, 0, 1}, dstIp, Udp(srcPort, dstPort, 4)));
		}
	}
}
