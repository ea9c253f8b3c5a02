/*
 * Drives the script tooling through its hidden members. The filter wizard's output is pasted into
 * the shipped script, which is then compiled in memory as the code window does. The tests also
 * cover the Standard extension running a compiled hook over a loaded packet set, the error list's
 * navigation, and the packet viewer's hex and field panes. Frames are built with the Frames
 * helpers and fed either straight to the hook's ProcessNextPacket or through a saved packet set
 * and ctrlForm.OpenPacketSet.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.CSharp;
using Xunit;

namespace NdisMonitor.Tests
{
	public class CodeWindowTests
	{
		const BindingFlags Hidden = BindingFlags.Instance | BindingFlags.NonPublic;
		/// <summary>
		/// The address the filters are built with, and a neighbour that must not match it.
		/// </summary>
		static readonly byte[] Dst = {198, 51, 100, 7}, Other = {198, 51, 100, 8};

		/// <summary>
		/// Reaches protected or private instance methods such as Compile, SetInfo and OnDoubleClick
		/// by reflection.
		/// </summary>
		static object Call(object o, string method, params object[] args)
		{
			return o.GetType().GetMethod(method, Hidden).Invoke(o, args);
		}

		// The shipped script with a filter from the wizard's item pasted over the body of ProcessNextPacket.
		static string Wizard(int item, params string[] fields)
		{
			// Read from the working directory, so the test run needs StandardExtScript.cs beside
			// it.
			string script = File.ReadAllText("StandardExtScript.cs");
			using (CodeWindow cw = new CodeWindow(script)) {
				cw.Show();
				// The second control on the code window's toolbar is the combo box of wizard
				// items; item indexes into it.
				ComboBox cb = (ComboBox)MainWindowTests.Find<ToolBar>(cw, "ctrlToolbar").Controls[1];
				TextBox pane = MainWindowTests.Find<TextBox>(cw, "ctrlCodePane");
				// Selecting exactly the return line is what the wizard's filter replaces.
				pane.SelectionStart = script.IndexOf("return impl( rp, np, ord, tm );");
				pane.SelectionLength = "return impl( rp, np, ord, tm );".Length;
				using (FilterWizard dlg = new FilterWizard()) {
					Call(dlg, "SetInfo", cb.Items[item], pane);
					dlg.Show();
					// fields alternates control names and texts; ctrlIsHex only ticks its box, so
					// its paired value is ignored.
					for (int i = 0; i < fields.Length; i += 2)
						if (fields[i] == "ctrlIsHex") MainWindowTests.Find<CheckBox>(dlg, fields[i]).Checked = true;
						else MainWindowTests.Find<TextBox>(dlg, fields[i]).Text = fields[i + 1];
					((Button)dlg.AcceptButton).PerformClick();
				}
				// The whole script with the filter in place, as the pane holds it after the wizard
				// closes.
				return pane.Text;
			}
		}

		// Compiled as the code window compiles: with its references, and no error or warning.
		static object Compile(string code)
		{
			// The same references as the code window's compile; any entry in Errors fails the
			// test.
			CompilerParameters cp = new CompilerParameters(new[] {"System.dll", "System.Data.dll", "System.Drawing.dll", "System.Windows.Forms.dll", "System.Xml.dll", "NmExtension.dll"});
			cp.GenerateInMemory = true;
			CompilerResults cr = new CSharpCodeProvider().CompileAssemblyFromSource(cp, code);
			Assert.Empty(cr.Errors);
			return Activator.CreateInstance(cr.CompiledAssembly.GetType("UserHook"));
		}

		static NdisHookStubs.NEXT_PACKET Np(byte direction, byte[] frame)
		{
			MemoryStream ms = new MemoryStream();
			// Round-trips the frame through the packet-set record format, so the hook gets a
			// NEXT_PACKET carrying the given direction.
			Frames.Record(new BinaryWriter(ms), 1, direction, frame);
			ms.Position = 0;
			return NdisHookStubs.NEXT_PACKET.Deserialize(new BinaryReader(ms));
		}

		static bool Keeps(object hook, byte direction, byte[] frame)
		{
			// Decoded as ctrlForm.ProcessNextPacket does it: Ethernet if possible, else a raw
			// packet.
			RawPacket rp = (RawPacket)EthernetPacket.GET(frame) ?? new RawPacket(frame);
			// impl always returns true, so a false result can only come from the pasted filter.
			return (bool)hook.GetType().GetMethod("ProcessNextPacket").Invoke(hook, new object[] {
				new ProcessNextPacketFn((a, b, c, d) => true), new LogFn(s => {}), rp, Np(direction, frame), 1, DateTime.Now});
		}

		static byte[] Frame(byte protocol, int dstPort, byte[] dstIp)
		{
			byte[] h = new byte[20];
			// A 20-byte transport header: h[0] makes the source port 1024, bytes 2 and 3 hold the
			// big-endian destination port (80 gives 0 and 80), and 0x50 in byte 12 gives a TCP
			// data offset of 5 words.
			h[0] = 4; h[2] = (byte)(dstPort >> 8); h[3] = (byte)dstPort; h[12] = 0x50;
			return Frames.Ethernet(0x0800, Frames.Ip(protocol, new byte[] {10, 0, 0, 1}, dstIp, h));
		}

		[Fact]
		public void EachWizardFilterCompilesAndKeepsWhatItsDescriptionSays()
		{
			object tcpIn = Compile(Wizard(1, "ctrlDest", "80"));
			// Direction 0 is incoming and 1 outgoing, as the paired assertions of each item show;
			// protocol 6 is TCP and 17 UDP.
			Assert.True(Keeps(tcpIn, 0, Frame(6, 80, Dst)));
			Assert.False(Keeps(tcpIn, 1, Frame(6, 80, Dst)));
			Assert.False(Keeps(tcpIn, 0, Frame(6, 81, Dst)));
			Assert.False(Keeps(tcpIn, 0, Frame(17, 80, Dst)));

			object tcpOut = Compile(Wizard(2, "ctrlDest", "80", "ctrlIp", "198.51.100.7"));
			Assert.True(Keeps(tcpOut, 1, Frame(6, 80, Dst)));
			Assert.False(Keeps(tcpOut, 0, Frame(6, 80, Dst)));
			Assert.False(Keeps(tcpOut, 1, Frame(6, 80, Other)));
			Assert.False(Keeps(tcpOut, 1, Frame(6, 81, Dst)));

			object udpIn = Compile(Wizard(3, "ctrlDest", "53"));
			Assert.True(Keeps(udpIn, 0, Frame(17, 53, Dst)));
			Assert.False(Keeps(udpIn, 0, Frame(6, 53, Dst)));

			object udpOutToIp = Compile(Wizard(4, "ctrlIp", "198.51.100.7"));
			Assert.True(Keeps(udpOutToIp, 1, Frame(17, 9999, Dst)));
			Assert.False(Keeps(udpOutToIp, 1, Frame(17, 9999, Other)));
			Assert.False(Keeps(udpOutToIp, 0, Frame(17, 9999, Dst)));

			object text = Compile(Wizard(5, "ctrlSeq", "ab"));
			// The text filter matches "ab" anywhere in the frame, but only as adjacent bytes.
			Assert.True(Keeps(text, 0, new byte[] {1, (byte)'a', (byte)'b'}));
			Assert.False(Keeps(text, 0, new byte[] {(byte)'a', 1, (byte)'b'}));
			object hex = Compile(Wizard(5, "ctrlSeq", "cafe", "ctrlIsHex", ""));
			Assert.True(Keeps(hex, 0, new byte[] {0xCA, 0xFE}));
			Assert.False(Keeps(hex, 0, new byte[] {0xCA, 0xFF, 0xFE}));
			Assert.DoesNotContain("for(", Wizard(5, "ctrlSeq", "caf", "ctrlIsHex", "")); // not whole bytes: nothing pasted
		}

		[Fact]
		public void CompiledScriptFiltersWhatTheStandardExtensionLists()
		{
			object hook = Compile(Wizard(3, "ctrlDest", "53"));
			string file = MainWindowTests.WritePacketSet(Frame(17, 53, Dst), Frame(17, 53, Dst), Frame(17, 54, Dst), Frame(17, 54, Dst), Frame(17, 53, Dst));
			using (ctrlForm form = new ctrlForm()) {
				form.Show();
				Control ext = MainWindowTests.Find<Panel>(form, "ctrlExtPanel").Controls[0];
				// Loading the form selected the Standard extension, whose script path is in the
				// executable's folder.
				Assert.Equal(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "StandardExtScript.cs"), ext.GetType().GetProperty("ScriptFileName", Hidden).GetValue(ext));
				// What the extension does with the code window's compiled script.
				FieldInfo fn = ext.GetType().GetField("_scriptProcessNextPacketFn", Hidden);
				// The object is set first, then the two methods the extension invokes on it.
				ext.GetType().GetField("_scriptClassObject", Hidden).SetValue(ext, hook);
				fn.SetValue(ext, hook.GetType().GetMethod("ProcessNextPacket"));
				ext.GetType().GetField("_scriptUserCommandFn", Hidden).SetValue(ext, hook.GetType().GetMethod("UserCommand"));
				form.OpenPacketSet(file);
				Assert.Equal(new[] {"/1", "/5"}, MainWindowTests.Find<ListView>(form, "ctrlView").Items.Cast<ListViewItem>().Select(i => i.Text));
				MainWindowTests.Command(form, "hello");
				// The hook hands the text to the extension's own handler, which does not take
				// "hello", so the form logs it.
				Assert.Contains("Command not handled: \"hello\".", MainWindowTests.Find<TextBox>(form, "ctrlLog").Text);

				// A script that throws: the packet is discarded and the exception logged.
				object throwing = Compile(File.ReadAllText("StandardExtScript.cs").Replace("return impl( rp, np, ord, tm );", "throw new InvalidOperationException();"));
				ext.GetType().GetField("_scriptClassObject", Hidden).SetValue(ext, throwing);
				fn.SetValue(ext, throwing.GetType().GetMethod("ProcessNextPacket"));
				form.OpenPacketSet(file);
				// Reloading with a throwing script adds no rows: the two from the first load
				// remain.
				Assert.Equal(2, MainWindowTests.Find<ListView>(form, "ctrlView").Items.Count);
				Assert.Contains("Packet discarded...", MainWindowTests.Find<TextBox>(form, "ctrlLog").Text);
				fn.SetValue(ext, null); // else Disposing warns about the script in a message box
				form.Close();
			}
			File.Delete(file);
		}

		[Fact]
		public void CompileErrorsAreListedAndLeadToTheirPlace()
		{
			// A line typed in the pane ends in "\n" alone under Mono; the shipped ones in "\r\n".
			string script = File.ReadAllText("StandardExtScript.cs").Replace("\t\treturn impl( s );", "\n\t\treturn impl( t );");
			using (CodeWindow cw = new CodeWindow(script)) {
				cw.Show();
				Call(cw, "Compile");
				ErrorsWindow errors = (ErrorsWindow)typeof(CodeWindow).GetField("_dlg", Hidden).GetValue(cw);
				ListView list = MainWindowTests.Find<ListView>(errors, "ctrlList");
				Assert.StartsWith("1 error(s)", MainWindowTests.Find<StatusBar>(errors, "ctrlStatusBar").Text);
				Assert.Equal("Ln 17, Col 16", list.Items[0].SubItems[1].Text);
				list.Items[0].Selected = true;
				Call(list, "OnDoubleClick", EventArgs.Empty);
				// Double-clicking the row selects the error's place: "impl( " is 6 characters, so
				// the caret lands on the t.
				Assert.Equal(script.IndexOf("impl( t )") + 6, MainWindowTests.Find<TextBox>(cw, "ctrlCodePane").SelectionStart);

				// More errors than the list shows at once: the last one can be scrolled to.
				MainWindowTests.Find<TextBox>(cw, "ctrlCodePane").Text = script.Replace("impl( t );", "impl( t );" + string.Concat(Enumerable.Repeat(" t;", 40)));
				Call(cw, "Compile");
				list = MainWindowTests.Find<ListView>((ErrorsWindow)typeof(CodeWindow).GetField("_dlg", Hidden).GetValue(cw), "ctrlList");
				list.Items[40].EnsureVisible();
				Assert.True(list.ClientRectangle.Contains(list.Items[40].Bounds));
			}
		}

		[Fact]
		public void PacketViewerShowsHexAndFieldsAndStepsBetweenPackets()
		{
			// Skip(34) drops the Ethernet and IP headers Frame built, leaving its 20-byte TCP
			// header; with 10 zero bytes added, the rebuilt frame is the 64 bytes asserted below.
			byte[] tcp = Frames.Ethernet(0x0800, Frames.Ip(6, new byte[] {10, 0, 0, 1}, Dst, Frame(6, 80, Dst).Skip(34).Concat(new byte[10]).ToArray()));
			string file = MainWindowTests.WritePacketSet(tcp, new byte[] {1, 2, 3});
			using (ctrlForm form = new ctrlForm()) {
				form.Show();
				form.OpenPacketSet(file);
				Control ext = MainWindowTests.Find<Panel>(form, "ctrlExtPanel").Controls[0];
				MainWindowTests.Find<ListView>(form, "ctrlView").Items[0].Selected = true;
				// The viewer's step delegate is bound to the extension's private
				// GetPrevOrNextPacket, so stepping walks the list loaded from the file.
				using (dlgPacketViewer viewer = new dlgPacketViewer(EthernetPacket.GET(tcp), (dlgPacketViewer.GetPrevOrNextPacketDelegate)
					Delegate.CreateDelegate(typeof(dlgPacketViewer.GetPrevOrNextPacketDelegate), ext, "GetPrevOrNextPacket"))) {
					viewer.Show();
					RichTextBox hex = MainWindowTests.Find<RichTextBox>(viewer, "ctrlHexView");
					ListBox details = MainWindowTests.Find<ListBox>(viewer, "ctrlDetails");
					Assert.Equal(64, tcp.Length);
					string[] lines = hex.Text.Replace("\r", "").Split('\n');
					// 64 bytes at 16 per row make 4 rows, each 77 characters including the ASCII
					// column.
					Assert.Equal(4, lines.Length);
					Assert.All(lines, l => Assert.Equal(77, l.Length));
					Assert.Equal("00000030  00 00 00 00 00 00 00 00  00 00 00 00 00 00 00 00  ................ ", lines[3]);
					string[] fields = details.Items.Cast<object>().Select(o => o.ToString()).ToArray();
					Assert.Contains("\tMAC Dest Address = A0A1A2A3A4A5", fields);
					Assert.Contains("\tDestination IP = 198.51.100.7", fields);
					Assert.Contains("\tDestination Port = 0x0050", fields);
					details.SelectedIndex = Array.IndexOf(fields, "\tDestination Port = 0x0050");
					Assert.Equal(0, hex.SelectionLength);

					// Key-down messages for F4 and F3, as the viewer's message filter receives
					// them.
					Message f4 = Message.Create(viewer.Handle, 0x100, (IntPtr)0x73, IntPtr.Zero), f3 = Message.Create(viewer.Handle, 0x100, (IntPtr)0x72, IntPtr.Zero);
					Assert.True(viewer.PreFilterMessage(ref f4));
					Assert.Equal(">> RawPacket provides no meaningful information <<", details.Items[0].ToString());
					Assert.StartsWith("00000000  01 02 03  ", hex.Text);
					// F4 at the last packet leaves the raw packet shown; F3 then steps back to the
					// TCP one.
					viewer.PreFilterMessage(ref f4);
					Assert.StartsWith("00000000  01 02 03  ", hex.Text);
					viewer.PreFilterMessage(ref f3);
					Assert.Contains("\tDestination Port = 0x0050", details.Items.Cast<object>().Select(o => o.ToString()));
				}
				form.Close();
			}
			File.Delete(file);
		}
	}
}
