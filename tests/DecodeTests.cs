/*
 * Checks that EthernetPacket.GET splits a raw frame into MAC, network and transport headers. Each
 * case builds its bytes with Frames, passes them to GET and reads the decoded fields. The cases
 * run from Ethernet II frames carrying IP with TCP, UDP, ICMP or GRE, to 802.2 and SNAP frames
 * whose type field is a length, to ARP, too-short and cut-off frames.
 */
using System;
using System.Linq;
using Xunit;

namespace NdisMonitor.Tests
{
	public class DecodeTests
	{
		/// <summary>
		/// The bytes are kept in the order written, so they decode to the dotted strings asserted
		/// below.
		/// </summary>
		static readonly byte[] Src = {192, 0, 2, 1}, Dst = {198, 51, 100, 7};

		[Fact]
		public void EthernetIIFramesDecodeIpAndTheirTransport()
		{
			byte[] tcp = new byte[24];
			tcp[0] = 0x04; tcp[1] = 0xD2; tcp[2] = 0x00; tcp[3] = 0x50; // 1234 -> 80
			// Offset 5 counts 32-bit words, so the header is 5 × 4 = 20 bytes, the _length checked
			// below; the last 4 of the 24 bytes are payload.
			tcp[12] = 0x50; tcp[13] = 0x12;                               // data offset 5, SYN+ACK
			EthernetPacket p = EthernetPacket.GET(Frames.Ethernet(0x0800, Frames.Ip(6, Src, Dst, tcp)));
			Assert.IsType<Ethernet_II>(p._macHeader);
			Assert.Equal("A0A1A2A3A4A5", p._macHeader.MacDstToString());
			NetProt_IP ip = (NetProt_IP)p._netHeader;
			Assert.Equal(EIpProtocol.TCP, ip._protocol);
			Assert.Equal("192.0.2.1", ip.SrcIPToString());
			Assert.Equal("198.51.100.7", ip.DstIPToString());
			TranProt_TCP t = (TranProt_TCP)p._tranHeader;
			Assert.Equal(1234, t._srcPort); Assert.Equal(80, t._dstPort);
			Assert.Equal(5, t._dataOff); Assert.Equal(20, t._length);
			Assert.True(t._controlSYN && t._controlACK && !t._controlFIN && !t._controlRST);

			// UdpFrame adds 4 data bytes, so the UDP length field is 8 + 4 = 12.
			TranProt_UDP u = (TranProt_UDP)EthernetPacket.GET(Frames.UdpFrame(5353, 53, Dst))._tranHeader;
			Assert.Equal(5353, u._srcPort); Assert.Equal(53, u._dstPort); Assert.Equal(12, u._packetLength);

			TranProt_ICMP i = (TranProt_ICMP)EthernetPacket.GET(Frames.Ethernet(0x0800, Frames.Ip(1, Src, Dst, new byte[] {8, 0, 0xF7, 0xFF})))._tranHeader;
			Assert.Equal(EIcmpType.echo_request, i._type);

			// Protocol 47 is still named GRE on the IP header, but the transport comes back
			// undefined.
			EthernetPacket gre = EthernetPacket.GET(Frames.Ethernet(0x0800, Frames.Ip(47, Src, Dst, new byte[4])));
			Assert.Equal(EIpProtocol.GRE, ((NetProt_IP)gre._netHeader)._protocol);
			Assert.IsType<TranProt_Undefined>(gre._tranHeader);
		}

		[Fact]
		public void LengthFieldFramesDecode8022AndSnapHeaders()
		{
			// A type field of 46 is taken as a length, which gives an 802.2 frame; its header
			// length is the 14 MAC bytes plus the 3 LLC bytes, 17.
			EthernetPacket llc = EthernetPacket.GET(Frames.Ethernet(46, new byte[] {0x42, 0x42, 0x03, 0, 0, 0, 0, 0}));
			Ethernet_802_2 h = Assert.IsType<Ethernet_802_2>(llc._macHeader);
			Assert.Equal(46, h._totPacketLen); Assert.Equal(0x42, h._dSap); Assert.Equal(17, h._length);
			Assert.IsType<NetProt_Undefined>(llc._netHeader);

			// AA AA 03, then a zero OUI and type 0x0800, make a SNAP header carrying IP; its
			// length is 14 + 8 = 22.
			EthernetPacket snap = EthernetPacket.GET(Frames.Ethernet(60, new byte[] {0xAA, 0xAA, 0x03, 0, 0, 0, 0x08, 0x00}
				.Concat(Frames.Ip(17, Src, Dst, Frames.Udp(67, 68, 0))).ToArray()));
			Ethernet_SNAP s = Assert.IsType<Ethernet_SNAP>(snap._macHeader);
			Assert.Equal(0x0800, s._ethernetIIType); Assert.Equal(22, s._length);
			Assert.Equal(68, ((TranProt_UDP)snap._tranHeader)._dstPort);
		}

		[Fact]
		public void OtherFramesAreUndefinedOrRejected()
		{
			EthernetPacket arp = EthernetPacket.GET(Frames.Ethernet(0x0806, new byte[28]));
			Assert.IsType<NetProt_Undefined>(arp._netHeader);
			Assert.IsType<TranProt_Undefined>(arp._tranHeader);
			// Thirteen bytes cannot hold the 14-byte Ethernet header, so GET returns null.
			Assert.Null(EthernetPacket.GET(new byte[13]));
			// An IP header cut short is no IP header.
			Assert.IsType<NetProt_Undefined>(EthernetPacket.GET(Frames.Ethernet(0x0800, new byte[10]))._netHeader);
		}
	}
}
