/*
 * Runs the main window as a user would. Each test gets a fresh ctrlForm, which is shown in the
 * constructor and closed in Dispose. The tests drive it through controls found by name and menu
 * items found by their text. Enter in the command box and toolbar clicks are raised by calling the
 * controls' protected handlers through reflection. The tests cover switching extensions, listing
 * live frames from the loopback adapter, saving and reopening packet sets, and the settings
 * dialog, whose static settings the last test puts back.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace NdisMonitor.Tests
{
	// The main window as the program runs it: extensions found in its folder, capture started at load.
	public class MainWindowTests : IDisposable
	{
		readonly ctrlForm _form = new ctrlForm();

		public MainWindowTests() { _form.Show(); }

		public void Dispose() { _form.Close(); _form.Dispose(); }

		/// <summary>
		/// Searches all nested controls; Single throws unless exactly one control has the name.
		/// </summary>
		internal static T Find<T>(Control root, string name) where T : Control
		{
			return (T)root.Controls.Find(name, true).Single();
		}

		internal static MenuItem Item(Menu menu, string text)
		{
			return menu.MenuItems.Cast<MenuItem>().Single(mi => mi.Text == text);
		}

		MenuItem Menu(string text) { return Item(_form.Menu, text); }

		string Log { get { return Find<TextBox>(_form, "ctrlLog").Text; } }

		/// <summary>
		/// Calls the protected Control.OnKeyDown so the box reacts as if Enter were pressed after
		/// typing s.
		/// </summary>
		internal static void Command(Control form, string s)
		{
			TextBox cmd = Find<TextBox>(form, "ctrlCommand");
			cmd.Text = s;
			typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(cmd, new object[] {new KeyEventArgs(Keys.Enter)});
		}

		internal static void Toolbar(Control form, string text)
		{
			ToolBar tb = Find<ToolBar>(form, "ctrlToolbar");
			typeof(ToolBar).GetMethod("OnButtonClick", BindingFlags.Instance | BindingFlags.NonPublic)
				.Invoke(tb, new object[] {new ToolBarButtonClickEventArgs(tb.Buttons.Cast<ToolBarButton>().Single(b => b.Text == text))});
		}

		/// <summary>
		/// Serials start at 1 and directions alternate 0, 1; the caller deletes the returned temp
		/// file.
		/// </summary>
		internal static string WritePacketSet(params byte[][] frames)
		{
			string file = Path.GetTempFileName();
			using (BinaryWriter w = new BinaryWriter(File.Create(file)))
				for (int i = 0; i < frames.Length; i++)
					Frames.Record(w, (uint)(i + 1), (byte)(i % 2), frames[i]);
			return file;
		}

		[Fact]
		public void ExtensionsAreFoundByNameAndTheChosenOneIsShown()
		{
			MenuItem ext = Menu("&Extensions");
			// The names are sorted so the check does not depend on the order in which the menu
			// lists the extensions.
			Assert.Equal(new[] {"Standard", "User Example"}, ext.MenuItems.Cast<MenuItem>().Select(mi => mi.Text).OrderBy(s => s));
			Assert.True(Item(ext, "Standard").Checked);
			Assert.Contains("Standard extension v1.00", Log);
			Assert.Equal(new[] {"&Code window...", "&Delete all packets"}, Menu("&Packets").MenuItems.Cast<MenuItem>().Select(mi => mi.Text));

			string file = WritePacketSet(new byte[] {1, 2, 3}), saved = Path.GetTempFileName();
			_form.OpenPacketSet(file);
			Item(ext, "User Example").PerformClick();
			_form.SavePacketSet(saved); // the packets Standard took went with it
			Assert.Empty(File.ReadAllBytes(saved));
			File.Delete(saved);
			Assert.IsType<NmExampleExtension.NmExampleExtension>(Find<Panel>(_form, "ctrlExtPanel").Controls.Cast<Control>().Single());
			Assert.False(Item(ext, "Standard").Checked);
			Assert.Equal(new[] {"&Delete all packets"}, Menu("&Packets").MenuItems.Cast<MenuItem>().Select(mi => mi.Text));
			TextBox example = Find<TextBox>(_form, "ctrlExample");
			// Reopening the set under the example extension hands it the 3-byte frame, which it
			// reports in its own box.
			_form.OpenPacketSet(file);
			File.Delete(file);
			Item(Menu("&Packets"), "&Delete all packets").PerformClick();
			Command(_form, "hello");
			Assert.Equal("- showing -\r\nNew packet arrived: 3 byte(s) long.\r\n- delete all packets -\r\n- user command: \"hello\".\r\n", example.Text);
			// The example records the command, yet the main log still reports it as not handled.
			Assert.Contains("Command not handled: \"hello\".", Log);

			// While capture is stopped, going back to Standard disposes the example, but the Code
			// window item only returns after Start.
			Toolbar(_form, "Stop");
			Item(ext, "Standard").PerformClick();
			Assert.EndsWith("- hiding -\r\n- disposing -\r\n", example.Text);
			Assert.Equal(new[] {"&Delete all packets"}, Menu("&Packets").MenuItems.Cast<MenuItem>().Select(mi => mi.Text));
			Toolbar(_form, "Start");
			Assert.Equal(new[] {"&Code window...", "&Delete all packets"}, Menu("&Packets").MenuItems.Cast<MenuItem>().Select(mi => mi.Text));
		}

		[Fact]
		public void FramesOfTheTickedAdapterAreNumberedAndListed()
		{
			CheckedListBox adapters = Find<CheckedListBox>(_form, "ctrlAdapters");
			adapters.SetItemChecked(adapters.Items.IndexOf("lo"), true);
			CaptureTests.Send(47201);
			ListView view = Find<ListView>(_form, "ctrlView");
			DateTime end = DateTime.Now.AddSeconds(10);
			// Pumps the message loop with DoEvents for up to ten seconds so the form can add the
			// captured items.
			while (view.Items.Cast<ListViewItem>().Count(i => i.SubItems[4].Text.Contains("dstPort = 47201")) < 2 && DateTime.Now < end)
				Application.DoEvents();
			ListViewItem[] items = view.Items.Cast<ListViewItem>().Where(i => i.SubItems[4].Text.Contains("dstPort = 47201")).ToArray();
			Assert.Equal(2, items.Length);
			Assert.Equal(new[] {1, 0}, items.Select(i => i.ImageIndex));
			Assert.Equal("127.0.0.1", items[0].SubItems[3].Text);
			// Item text is a slash and a running number, and the second frame gets the next
			// number.
			int first = int.Parse(items[0].Text.Substring(1));
			Assert.Equal("/" + (first + 1), items[1].Text);
			// Only the length of the time column is compared, to check that it uses the long time
			// format.
			Assert.Equal(DateTime.Now.ToLongTimeString().Length, items[0].SubItems[1].Text.Length);
		}

		[Fact]
		public void SavedPacketSetOpensAgainWithItsBytesAndDecoding()
		{
			byte[] udp = Frames.UdpFrame(1024, 53, new byte[] {198, 51, 100, 7}), raw = {1, 2, 3, 4, 5, 6, 7, 8, 9, 10};
			string file = WritePacketSet(udp, raw), saved = Path.GetTempFileName(), cut = Path.GetTempFileName();
			ListView view = Find<ListView>(_form, "ctrlView");
			try {
				_form.OpenPacketSet(file);
				_form.SavePacketSet(saved);
				Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(saved));
				Item(Menu("&Packets"), "&Delete all packets").PerformClick();
				Assert.Empty(view.Items);
				_form.OpenPacketSet(saved);
				// The records hold serials 1 and 2, yet after the first open's items are deleted
				// the list reads /3 and /4, so the number keeps counting rather than coming from
				// the file.
				Assert.Equal(new[] {"/3", "/4"}, view.Items.Cast<ListViewItem>().Select(i => i.Text));
				Assert.Equal("46 byte(s). UDP ( dstPort = 53 <- srcPort = 1024 ).", view.Items[0].SubItems[4].Text);
				Assert.Equal("10 byte(s).", view.Items[1].SubItems[4].Text);
				// The item's Tag keeps the frame in its _rp field, read through reflection, and
				// those bytes must match the frame that was written.
				Assert.Equal(udp, ((RawPacket)view.Items[0].Tag.GetType().GetField("_rp").GetValue(view.Items[0].Tag))._data);

				// A file cut short: what comes before the cut is replayed, the rest is logged.
				File.WriteAllBytes(cut, File.ReadAllBytes(file).Take(80).ToArray());
				// The first record takes 18 + 46 = 64 bytes and the second needs 18 + 10 = 28
				// more, so 80 bytes end inside the second record and only one item is added.
				_form.OpenPacketSet(cut);
				Assert.Equal(3, view.Items.Count);
				Assert.Contains("Cannot read the packet set", Log);
			} finally {
				File.Delete(file); File.Delete(saved); File.Delete(cut);
			}
		}

		[Fact]
		public void SettingsDialogSetsTheCaptureSettings()
		{
			Assert.Equal(0x0A00010Bu, ctrlForm.GenerateLtNatIp(0x0A00010A));
			Assert.Equal(0x0A000100u, ctrlForm.GenerateLtNatIp(0x0A0001FF));
			using (SettingsWindow dlg = new SettingsWindow()) {
				dlg.Show();
				Find<TextBox>(dlg, "ctrlLoopbackIp").Text = "10.0.1.10";
				Assert.Equal("10.0.1.11", Find<TextBox>(dlg, "ctrlNatIp").Text);
				Find<TextBox>(dlg, "ctrlLoopbackIp").Text = "10.0.1";
				// A loopback text that is not a full address leaves ??? in the NAT box.
				Assert.Equal("???", Find<TextBox>(dlg, "ctrlNatIp").Text);
				Find<TextBox>(dlg, "ctrlLoopbackIp").Text = "10.0.1.255";
				Find<TextBox>(dlg, "ctrlBacklog").Text = "32";
				Find<CheckBox>(dlg, "ctrlUseLt").Checked = true;
				((Button)dlg.AcceptButton).PerformClick();
			}
			Assert.Equal(32, ctrlForm.PacketBacklog);
			Assert.True(ctrlForm.UseLt);
			Assert.Equal(0x0A000100u, ctrlForm.LtNatIp);
			// The settings are static and outlive the form, so they are put back for the other
			// tests.
			ctrlForm.PacketBacklog = 64; ctrlForm.UseLt = false; ctrlForm.LtLoopbackIp = 0;
		}
	}
}
