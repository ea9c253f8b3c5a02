/*
 * Wraps the native hook library so managed code can start capture, choose adapters and receive
 * packets. Start loads the library and calls the native start routine. It then parses the returned
 * block into protocol and open-adapter records, read at fixed offsets, and Listen passes the
 * chosen adapter ordinals back. WaitFor yields each packet as a NEXT_PACKET whose payload is
 * copied into a managed array, while the native buffer stays held until Destroy frees it. Packets
 * can also be written to and read back from a byte stream, and cast to and from their native
 * pointer.
 */
using System;
using System.IO;
using System.Collections;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace NdisMonitor
{
	/// <summary>
	/// Interop stubs for NDISHOOK.dll.
	/// </summary>
	public class NdisHookStubs
	{
		/// <summary>
		/// Used by NT_PROTOCOL_LIST.Start to load the hook library before any of the native entry
		/// points below is called.
		/// </summary>
		[DllImport("kernel32.dll")]protected static extern IntPtr LoadLibrary(string lpFileName);

		[DllImport("NdisHook.dll", CallingConvention=CallingConvention.Cdecl)]protected static extern bool Start(uint dwBacklog, uint dwLtLoopbackIp, uint dwLtNatIp, out IntPtr pplProtocolListPtr);
		[DllImport("NdisHook.dll", CallingConvention=CallingConvention.Cdecl)]protected static extern void Stop();
		[DllImport("NdisHook.dll", CallingConvention=CallingConvention.Cdecl)]protected static extern bool Listen(uint[] piOaList, int lOaListItems);

		[DllImport("NdisHook.dll", CallingConvention=CallingConvention.Cdecl)]protected static extern bool WaitForPacket(out HOOK_STATS psStats, out IntPtr pppPacketPtr);
		[DllImport("NdisHook.dll", CallingConvention=CallingConvention.Cdecl)]protected static extern void FreePacket(IntPtr ppPacket);
		[DllImport("NdisHook.dll", CallingConvention=CallingConvention.Cdecl)]protected static extern void GetHookStatsFromPacket(out HOOK_STATS psStats, IntPtr ppPacket);

		/// <summary>
		/// Pack=1 keeps the struct at 5 bytes with no padding after the byte field, so the out
		/// parameters fill it field for field.
		/// </summary>
		[StructLayout(LayoutKind.Sequential,Pack=1)] public struct HOOK_STATS
		{
			public uint dwLostPackets;
			public byte bArePacketsRemaining;
		}

		public class NEXT_PACKET
		{
			public HOOK_STATS _hsStats;
			public uint _dwOpenAdapterOrdinal;
			public uint _dwPacketSerial;
			public byte _bDirection;
			protected IntPtr _ptr = IntPtr.Zero;
			public byte[] _data = null;

			/// <summary>
			/// Reads a native packet record: adapter ordinal at byte 0, serial at 4, payload length
			/// at 12, direction at 16 and the payload from byte 17; bytes 8 to 11 are not read. The
			/// payload is copied, so _data stays usable after Destroy, while _ptr is kept so the
			/// buffer can be freed.
			/// </summary>
			protected NEXT_PACKET(IntPtr ptr, HOOK_STATS hsStats)
			{
				_ptr = ptr;
				_hsStats = hsStats;
				_dwOpenAdapterOrdinal = (uint)Marshal.ReadInt32(_ptr, 0);
				_dwPacketSerial = (uint)Marshal.ReadInt32(_ptr, 4);
				uint dwDataLen = (uint)Marshal.ReadInt32(_ptr, 12);
				_bDirection = Marshal.ReadByte(_ptr, 16);
				_data = new byte[dwDataLen];
				Marshal.Copy(new IntPtr(_ptr.ToInt64()+17), _data, 0, (int)dwDataLen);
			}

			/// <summary>
			/// Builds a packet with no native buffer, so _ptr stays zero: Destroy does nothing and
			/// casting it to IntPtr throws.
			/// </summary>
			protected NEXT_PACKET(HOOK_STATS hsStats, uint dwOpenAdapterOrdinal, uint dwPacketSerial, byte bDirection, byte[] data)
			{
				_hsStats = hsStats;
				_dwOpenAdapterOrdinal = dwOpenAdapterOrdinal;
				_dwPacketSerial = dwPacketSerial;
				_bDirection = bDirection;
				_data = data;
			}

			public static NEXT_PACKET WaitFor()
			{
				HOOK_STATS hsStats; IntPtr p;
				// A false return from the native wait becomes null, so callers must check the
				// result before using it.
				if (!WaitForPacket(out hsStats, out p))
					return null;
				else return new NEXT_PACKET(p, hsStats);
			}

			/// <summary>
			/// Releases the native buffer; call it once per packet obtained from WaitFor or the
			/// IntPtr cast, since _ptr keeps its value afterwards.
			/// </summary>
			public void Destroy()
			{
				if (_ptr != IntPtr.Zero)
					FreePacket(_ptr);
			}

			/// <summary>
			/// Writes a little-endian record of 18 header bytes followed by the payload, so a
			/// 60-byte payload gives 78 bytes; Deserialize reads fields in the same order, so the
			/// two must change together.
			/// </summary>
			public void Serialize(BinaryWriter w)
			{
				w.Write(_hsStats.dwLostPackets);
				w.Write(_hsStats.bArePacketsRemaining);
				w.Write(_dwOpenAdapterOrdinal);
				w.Write(_dwPacketSerial);
				w.Write(_bDirection);
				w.Write((uint)_data.Length);
				w.Write(_data);
			}
			public static NEXT_PACKET Deserialize(BinaryReader r)
			{
				HOOK_STATS hsStats = new HOOK_STATS();
				hsStats.dwLostPackets = r.ReadUInt32();
				hsStats.bArePacketsRemaining = r.ReadByte();
				uint dwOpenAdapterOrdinal = r.ReadUInt32();
				uint dwPacketSerial = r.ReadUInt32();
				byte bDirection = r.ReadByte();
				uint dwDataLen = r.ReadUInt32();
				byte[] data = r.ReadBytes((int)dwDataLen);
				return new NEXT_PACKET(hsStats, dwOpenAdapterOrdinal, dwPacketSerial, bDirection, data);
			}

			/// <summary>
			/// Hands back the native pointer, for code that can only carry an IntPtr; a
			/// deserialized packet has none and throws.
			/// </summary>
			public static explicit operator IntPtr(NEXT_PACKET np)
			{
				if (np._ptr == IntPtr.Zero)
					throw new Exception("_ptr = 0;");
				else return np._ptr;
			}
			/// <summary>
			/// Rebuilds a packet around an existing native buffer, asking the library for the stats
			/// stored with that packet since no wait call supplied them. The new wrapper shares the
			/// buffer, so only one wrapper of it should be destroyed.
			/// </summary>
			public static explicit operator NEXT_PACKET(IntPtr ptr)
			{
				if (ptr == IntPtr.Zero)
					throw new Exception("ptr = 0;");
				HOOK_STATS hsStats;
				GetHookStatsFromPacket(out hsStats, ptr);
				return new NEXT_PACKET(ptr, hsStats);
			}
		}

		/// <summary>
		/// Byte sizes the list constructor steps by: the header, then each protocol record, then
		/// each open-adapter record.
		/// </summary>
		protected const int _sizeOfNtProtocolList = 8;
		protected const int _sizeOfNtProtocol = 544;
		protected const int _sizeOfNtOpenAdapter = 584;

		public class NT_PROTOCOL_LIST
		{
			protected IntPtr _ptr;
			public uint _dwProtocolsNum;
			public uint _dwOpenAdaptersNum;
			public ArrayList _protocols = new ArrayList();
			public ArrayList _adapters = new ArrayList();

			/// <summary>
			/// Parses the block returned by the native Start: two counts at offsets 0 and 4, then
			/// that many protocol records back to back, then the adapter records right after them.
			/// With 2 protocols and 3 adapters, protocols sit at +8 and +552 and adapters at +1096,
			/// +1680 and +2264.
			/// </summary>
			protected NT_PROTOCOL_LIST(IntPtr ptr)
			{
				_ptr = ptr;
				_dwProtocolsNum = (uint)Marshal.ReadInt32(_ptr, 0);
				_dwOpenAdaptersNum = (uint)Marshal.ReadInt32(_ptr, 4);
				IntPtr p; long off = _ptr.ToInt64() + _sizeOfNtProtocolList;
				for (uint i = 0; i < _dwProtocolsNum; i++) {
					p = new IntPtr(off);
					_protocols.Add(new NT_PROTOCOL(p));
					off += _sizeOfNtProtocol;
				}
				for (uint i = 0; i < _dwOpenAdaptersNum; i++) {
					p = new IntPtr(off);
					_adapters.Add(new NT_OPEN_ADAPTER(p));
					off += _sizeOfNtOpenAdapter;
				}
			}

			public static NT_PROTOCOL_LIST Start(uint backLog, uint dwLtLoopbackIp, uint dwLtNatIp)
			{
				IntPtr p;
				// Loading the library explicitly lets a missing or unloadable DLL yield null here
				// instead of an exception from the first native call.
				if (LoadLibrary("NdisHook.dll") == IntPtr.Zero)
					return null;
				else if (!NdisHookStubs.Start(backLog, dwLtLoopbackIp, dwLtNatIp, out p))
					return null;
				else return new NT_PROTOCOL_LIST(p);
			}

			public void Stop()
			{
				NdisHookStubs.Stop();
			}

			public bool Listen(uint[] piOaList)
			{
				// A null list is sent with a count of 0.
				return NdisHookStubs.Listen(piOaList, piOaList==null?0:piOaList.Length);
			}
		}

		public class NT_PROTOCOL
		{
			protected IntPtr _ptr;
			public uint _dwOrdinal;
			public string _szName;

			/// <summary>
			/// Reads the ordinal at byte 0 and a null-terminated UTF-16 name starting at byte 32.
			/// </summary>
			public NT_PROTOCOL(IntPtr ptr)
			{
				_ptr = ptr;
				_dwOrdinal = (uint)Marshal.ReadInt32(_ptr, 0);
				_szName = Marshal.PtrToStringUni(new IntPtr(_ptr.ToInt64() + 32));
			}
		}

		public class NT_OPEN_ADAPTER
		{
			protected IntPtr _ptr;
			public uint _dwOrdinal;
			public uint _dwProtocolOrd;
			public string _szName;
			public string adapterName;

			/// <summary>
			/// Reads the ordinal, the owning protocol ordinal and a UTF-16 name at offsets 0, 4 and
			/// 16, then tries to replace the raw name with a readable description from the
			/// registry. adapterName keeps the raw name if the class key is missing or no subkey
			/// matches.
			/// </summary>
			public NT_OPEN_ADAPTER(IntPtr ptr)
			{
				_ptr = ptr;
				_dwOrdinal = (uint)Marshal.ReadInt32(_ptr, 0);
				_dwProtocolOrd = (uint)Marshal.ReadInt32(_ptr, 4);
				_szName = Marshal.PtrToStringUni(new IntPtr(_ptr.ToInt64() + 16));

				adapterName = _szName;
				RegistryKey netClassKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Class\\{4D36E972-E325-11CE-BFC1-08002BE10318}");
				if (netClassKey != null)
				{
					try
					{
						// Each subkey's NetCfgInstanceID is trimmed and stripped of one leading
						// and one trailing brace. It counts only if 36 characters remain and the
						// raw name contains it; the first such key with a non-empty DriverDesc
						// wins.
						foreach (string subKeyIdx in netClassKey.GetSubKeyNames())
						{
							RegistryKey subKey = netClassKey.OpenSubKey(subKeyIdx);
							if (subKey != null)
							{
								try
								{
									object obj = subKey.GetValue("NetCfgInstanceID");
									if (obj != null && obj is string)
									{
										string guid = ((string) obj).Trim();
										if (guid.Length > 0 && guid[0]=='{') guid = guid.Substring(1);
										if (guid.Length > 0 && guid[guid.Length - 1] == '}')
											guid = guid.Substring(0, guid.Length - 1);
										if (guid.Length == 36 && _szName.IndexOf(guid)!=-1)
										{
											obj = subKey.GetValue("DriverDesc");
											if (obj != null && obj is string && ((string)obj).Length>0)
											{
												adapterName = (string)obj;
												int idx = _szName.IndexOf(" { media");
												// Any " { media" suffix on the raw name is appended
												// to the description, so the readable name still
												// carries it.
												if (idx != -1)
													adapterName += _szName.Substring(idx);
												break;
											}
										}
									}
								}
								finally
								{
									// Closing in finally releases each key even when reading a
									// value throws; the exception itself still propagates out of
									// the constructor.
									subKey.Close();
								}
							}
						}
					}
					finally
					{
						netClassKey.Close();
					}
				}
			}
		}
	} //End of class
} //End of namespace
