/*
 * Checks the capture layer end to end on the loopback adapter. A datagram sent to a local port
 * must be seen once as sent and once as received, and only adapters passed to Listen may deliver
 * frames. Each test starts a protocol list, drives it with real UDP sends, and stops it in finally
 * so a failed assertion does not leave the capture running.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace NdisMonitor.Tests
{
	// Through NdisHookStubs and the libNdisHook.so stand-in: needs root (AF_PACKET).
	public class CaptureTests
	{
		internal static NdisHookStubs.NT_OPEN_ADAPTER Lo(NdisHookStubs.NT_PROTOCOL_LIST pl)
		{
			// Single throws unless exactly one adapter is named lo.
			return pl._adapters.Cast<NdisHookStubs.NT_OPEN_ADAPTER>().Single(a => a.adapterName == "lo");
		}

		internal static void Send(int port)
		{
			using (UdpClient c = new UdpClient()) c.Send(new byte[] {1, 2, 3}, 3, new IPEndPoint(IPAddress.Loopback, port));
		}

		// The next captured UDP frame to one of the ports; other frames are skipped.
		static NdisHookStubs.NEXT_PACKET NextUdp(params int[] ports)
		{
			// Run on a pool task so that a WaitFor that never returns fails the assertion after 10
			// s instead of hanging the test.
			Task<NdisHookStubs.NEXT_PACKET> t = Task.Run(() => {
				for (;;) {
					NdisHookStubs.NEXT_PACKET np = NdisHookStubs.NEXT_PACKET.WaitFor();
					EthernetPacket ep = np == null ? null : EthernetPacket.GET(np._data);
					// A null from WaitFor is returned as is; every skipped packet is destroyed.
					if (np == null || ep != null && ep._tranHeader is TranProt_UDP && ports.Contains(((TranProt_UDP)ep._tranHeader)._dstPort)) return np;
					np.Destroy();
				}
			});
			Assert.True(t.Wait(10000), "no frame captured");
			return t.Result;
		}

		[Fact]
		public void LoopbackDatagramIsCapturedSentThenReceived()
		{
			NdisHookStubs.NT_PROTOCOL_LIST pl = NdisHookStubs.NT_PROTOCOL_LIST.Start(64, 0, 0);
			Assert.NotNull(pl);
			try {
				Assert.Equal("AF_PACKET", ((NdisHookStubs.NT_PROTOCOL)pl._protocols[0])._szName);
				uint lo = Lo(pl)._dwOrdinal;
				Assert.True(pl.Listen(new uint[] {lo}));
				Send(47101);
				NdisHookStubs.NEXT_PACKET sent = NextUdp(47101), received = NextUdp(47101);
				// The same datagram appears twice on loopback: first with direction 1 as sent,
				// then 0 as received, with a higher serial and identical bytes.
				Assert.Equal(1, sent._bDirection);
				Assert.Equal(0, received._bDirection);
				Assert.Equal(lo, received._dwOpenAdapterOrdinal);
				Assert.True(received._dwPacketSerial > sent._dwPacketSerial);
				Assert.Equal(sent._data, received._data);
				TranProt_UDP udp = (TranProt_UDP)EthernetPacket.GET(received._data)._tranHeader;
				// 11 is the 8-byte UDP header plus the 3 payload bytes Send writes.
				Assert.Equal(11, udp._packetLength);
				sent.Destroy(); received.Destroy();
			} finally {
				pl.Stop();
			}
		}

		[Fact]
		public void OnlyListenedAdaptersAreDeliveredAndStopEndsTheWait()
		{
			NdisHookStubs.NT_PROTOCOL_LIST pl = NdisHookStubs.NT_PROTOCOL_LIST.Start(64, 0, 0);
			Assert.NotNull(pl);
			try {
				Send(47102);
				// One past the highest ordinal, so no adapter has it, and listening on it alone
				// must deliver nothing.
				uint other = pl._adapters.Cast<NdisHookStubs.NT_OPEN_ADAPTER>().Max(a => a._dwOrdinal) + 1;
				pl.Listen(new uint[] {other});
				Send(47102);
				pl.Listen(new uint[] {other, Lo(pl)._dwOrdinal});
				Send(47103);
				// Both 47102 datagrams went out while lo was not listened on, so the first match
				// must be 47103.
				Assert.Equal(47103, ((TranProt_UDP)EthernetPacket.GET(NextUdp(47102, 47103)._data)._tranHeader)._dstPort);

				pl.Stop();
				pl = NdisHookStubs.NT_PROTOCOL_LIST.Start(64, 0, 0);
				Task<NdisHookStubs.NEXT_PACKET> wait = Task.Run(() => NdisHookStubs.NEXT_PACKET.WaitFor());
				Send(47104);
				Thread.Sleep(300);
				// After a restart with no Listen call the waiter gets nothing despite the send;
				// Stop then wakes it with null.
				Assert.False(wait.IsCompleted);
				pl.Stop();
				Assert.True(wait.Wait(5000));
				Assert.Null(wait.Result);
			} finally {
				pl.Stop();
			}
			// With no list running, WaitFor returns null as well.
			Assert.Null(NdisHookStubs.NEXT_PACKET.WaitFor());
		}
	}
}
