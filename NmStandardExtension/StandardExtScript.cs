using System;
using NdisMonitor;

// The Standard extension's filter script: compile it in the code window (Alt+Enter).
public class UserHook
{
	// Return impl( rp, np, ord, tm ) to list the packet, false to drop it.
	public bool ProcessNextPacket( ProcessNextPacketFn impl, LogFn log, RawPacket rp, NdisHookStubs.NEXT_PACKET np, int ord, DateTime tm )
	{
		return impl( rp, np, ord, tm );
	}

	// Return true when the command is handled.
	public bool UserCommand( UserCommandFn impl, LogFn log, string s )
	{
		return impl( s );
	}
}
