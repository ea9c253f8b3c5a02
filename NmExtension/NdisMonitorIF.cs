/*
 * Declares the interface a monitor extension implements and the delegate types around it.
 * ProcessNextPacketFn and UserCommandFn have the same signatures as the interface's
 * ProcessNextPacket and UserCommand methods.
 */
using System;
using System.Windows.Forms;

namespace NdisMonitor {
	public delegate string PrintFnType();
	public delegate int FieldSizeFnType();

	public interface INmExtension {
		bool ProcessNextPacket(RawPacket rp, NdisHookStubs.NEXT_PACKET np, int ord, DateTime tm);
		void Showing(LogFn logFn, NdisHookStubs.NT_PROTOCOL_LIST protList, MenuItem popupMenu);
		void Hiding();
		void DeleteAllPackets();
		void Disposing();
		bool UserCommand(string s);
	}

	public delegate bool ProcessNextPacketFn(RawPacket rp, NdisHookStubs.NEXT_PACKET np, int ord, DateTime tm);
	public delegate void LogFn(string s);
	public delegate bool UserCommandFn(string s);
}
