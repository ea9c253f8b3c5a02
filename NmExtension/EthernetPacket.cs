/*
 * Builds a parsed Ethernet frame by decoding the MAC, network and transport headers in turn, each
 * step taking the headers before it. GetParts then exposes those headers, followed by any payload
 * parts, as one array.
 */
namespace NdisMonitor {
	public class EthernetPacket : RawPacket {
		public Ethernet_Base _macHeader = null;
		public Network_Protocol _netHeader = null;
		public Transport_Protocol _tranHeader = null;
		public Packet_Part[] _packetData = null;

		protected EthernetPacket(byte[] data) : base(data) {
			_macHeader = Ethernet_Base.GET(data);
			_netHeader = Network_Protocol.GET(this, _macHeader);
			// Transport parsing reads the protocol from the last entry, so the MAC and network
			// headers must be passed in this order.
			_tranHeader = Transport_Protocol.GET(this, new Packet_Part[] {_macHeader, _netHeader});
		}

		public static EthernetPacket GET(byte[] data) {
			EthernetPacket enp = new EthernetPacket(data);
			// Only a missing MAC header or missing arguments give null here, since unknown network
			// or transport headers come back as undefined parts.
			if (enp._macHeader == null || enp._netHeader == null || enp._tranHeader == null) return null;
			return enp;
		}

		public override Packet_Part[] GetParts() {
			int nParts = 3 + (_packetData == null ? 0 : _packetData.Length);
			Packet_Part[] parts = new Packet_Part[nParts];
			parts[0] = _macHeader;
			parts[1] = _netHeader;
			parts[2] = _tranHeader;
			// With two payload parts nParts is 5, and the payload parts fill indexes 3 and 4.
			for (int i = 0; i < (nParts - 3); i++) parts[3+i] = _packetData[i];
			return parts;
		}

	}

}
