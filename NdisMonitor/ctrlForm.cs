/*
 * Runs the monitor's main window. At load it scans the DLLs beside the program for extension
 * types, adds one radio menu item per type, starts the capture and selects an extension.
 * StartCapture opens the protocol list and starts a background thread that queues each captured
 * packet. Every 50 ms the timer drains that queue on the UI thread into ProcessNextPacket, which
 * decodes the frame and offers it to the current extension; packets it accepts are kept for Save.
 * The adapter check boxes choose which adapters the protocol list listens on. The Stop button's
 * Enabled state serves as the started flag that decides whether the extension gets Showing and
 * Hiding calls.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace NdisMonitor
{
    /// <summary>
    /// NDIS Monitor's main window: hosts the extensions and runs the capture.
    /// </summary>
    public class ctrlForm : System.Windows.Forms.Form
    {
        private System.Windows.Forms.MainMenu ctrlMainMenu;
        private System.Windows.Forms.MenuItem ctrlFileMenu;
        private System.Windows.Forms.MenuItem ctrlOpenMenu;
        private System.Windows.Forms.MenuItem ctrlSaveMenu;
        private System.Windows.Forms.MenuItem ctrlSettingsMenu;
        private System.Windows.Forms.MenuItem ctrlExitMenu;
        private System.Windows.Forms.MenuItem ctrlExtensionsMenu;
        private System.Windows.Forms.MenuItem ctrlPacketsMenu;
        private System.Windows.Forms.MenuItem ctrlDeleteAllMenu;
        private System.Windows.Forms.ToolBar ctrlToolbar;
        private System.Windows.Forms.ToolBarButton ctrlStartBtn;
        private System.Windows.Forms.ToolBarButton ctrlStopBtn;
        private System.Windows.Forms.CheckedListBox ctrlAdapters;
        private System.Windows.Forms.Splitter ctrlSplitter;
        private System.Windows.Forms.Panel ctrlExtPanel;
        private System.Windows.Forms.TextBox ctrlLog;
        private System.Windows.Forms.TextBox ctrlCommand;
        private System.Windows.Forms.Timer ctrlTimer;
        private System.ComponentModel.IContainer components;

        // Settings, applied at the next capture start.
        public static int PacketBacklog = 64;
        /// <summary>
        /// When true, StartCapture passes LtLoopbackIp and the derived LtNatIp to the driver; when
        /// false it passes zero for both.
        /// </summary>
        public static bool UseLt = false;
        public static uint LtLoopbackIp = 0;
        /// <summary>
        /// Computed at every read, so it always follows the current LtLoopbackIp.
        /// </summary>
        public static uint LtNatIp { get { return GenerateLtNatIp(LtLoopbackIp); } }

        /// <summary>
        /// Holds extension Types in the same order as the Extensions menu items, so a menu item's
        /// Index selects its Type.
        /// </summary>
        private ArrayList _extensions = new ArrayList();
        /// <summary>
        /// The one live extension, also a Control docked in ctrlExtPanel; null when none is
        /// selected.
        /// </summary>
        private INmExtension _ext = null;
        /// <summary>
        /// Null whenever no capture runs: StartCapture sets it, StopCapture clears it, and a failed
        /// start leaves it null.
        /// </summary>
        private NdisHookStubs.NT_PROTOCOL_LIST _protList = null;
        private Thread _thread = null;
        /// <summary>
        /// Packets the current extension accepted, in arrival order; SavePacketSet writes these,
        /// and they are dropped when the extension is released or Delete all is chosen.
        /// </summary>
        private ArrayList _packets = new ArrayList();
        /// <summary>
        /// Running packet number handed to the extension. It is pre-incremented, so the first
        /// packet is 1, and it is never reset, so it keeps counting across extensions and opened
        /// files.
        /// </summary>
        private int _ord = 0;
        /// <summary>
        /// Wrapped as synchronized because the capture thread enqueues while the timer drains it on
        /// the UI thread.
        /// </summary>
        private Queue _queue = Queue.Synchronized(new Queue());

        public ctrlForm()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( disposing && components != null )
                components.Dispose();
            base.Dispose( disposing );
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ctrlMainMenu = new System.Windows.Forms.MainMenu();
            this.ctrlFileMenu = new System.Windows.Forms.MenuItem();
            this.ctrlOpenMenu = new System.Windows.Forms.MenuItem();
            this.ctrlSaveMenu = new System.Windows.Forms.MenuItem();
            this.ctrlSettingsMenu = new System.Windows.Forms.MenuItem();
            this.ctrlExitMenu = new System.Windows.Forms.MenuItem();
            this.ctrlExtensionsMenu = new System.Windows.Forms.MenuItem();
            this.ctrlPacketsMenu = new System.Windows.Forms.MenuItem();
            this.ctrlDeleteAllMenu = new System.Windows.Forms.MenuItem();
            this.ctrlToolbar = new System.Windows.Forms.ToolBar();
            this.ctrlStartBtn = new System.Windows.Forms.ToolBarButton();
            this.ctrlStopBtn = new System.Windows.Forms.ToolBarButton();
            this.ctrlAdapters = new System.Windows.Forms.CheckedListBox();
            this.ctrlSplitter = new System.Windows.Forms.Splitter();
            this.ctrlExtPanel = new System.Windows.Forms.Panel();
            this.ctrlLog = new System.Windows.Forms.TextBox();
            this.ctrlCommand = new System.Windows.Forms.TextBox();
            this.ctrlTimer = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // ctrlMainMenu
            // 
            this.ctrlMainMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
                                                                                        this.ctrlFileMenu,
                                                                                        this.ctrlExtensionsMenu,
                                                                                        this.ctrlPacketsMenu});
            // 
            // ctrlFileMenu
            // 
            this.ctrlFileMenu.Index = 0;
            this.ctrlFileMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
                                                                                        this.ctrlOpenMenu,
                                                                                        this.ctrlSaveMenu,
                                                                                        this.ctrlSettingsMenu,
                                                                                        this.ctrlExitMenu});
            this.ctrlFileMenu.Text = "&File";
            // 
            // ctrlOpenMenu
            // 
            this.ctrlOpenMenu.Index = 0;
            this.ctrlOpenMenu.Text = "&Open...";
            this.ctrlOpenMenu.Click += new System.EventHandler(this.ctrlOpenMenu_Click);
            // 
            // ctrlSaveMenu
            // 
            this.ctrlSaveMenu.Index = 1;
            this.ctrlSaveMenu.Text = "&Save...";
            this.ctrlSaveMenu.Click += new System.EventHandler(this.ctrlSaveMenu_Click);
            // 
            // ctrlSettingsMenu
            // 
            this.ctrlSettingsMenu.Index = 2;
            this.ctrlSettingsMenu.Text = "Se&ttings...";
            this.ctrlSettingsMenu.Click += new System.EventHandler(this.ctrlSettingsMenu_Click);
            // 
            // ctrlExitMenu
            // 
            this.ctrlExitMenu.Index = 3;
            this.ctrlExitMenu.Text = "E&xit";
            this.ctrlExitMenu.Click += new System.EventHandler(this.ctrlExitMenu_Click);
            // 
            // ctrlExtensionsMenu
            // 
            this.ctrlExtensionsMenu.Index = 1;
            this.ctrlExtensionsMenu.Text = "&Extensions";
            // 
            // ctrlPacketsMenu
            // 
            this.ctrlPacketsMenu.Index = 2;
            this.ctrlPacketsMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
                                                                                           this.ctrlDeleteAllMenu});
            this.ctrlPacketsMenu.Text = "&Packets";
            // 
            // ctrlDeleteAllMenu
            // 
            this.ctrlDeleteAllMenu.Index = 0;
            this.ctrlDeleteAllMenu.Text = "&Delete all packets";
            this.ctrlDeleteAllMenu.Click += new System.EventHandler(this.ctrlDeleteAllMenu_Click);
            // 
            // ctrlToolbar
            // 
            this.ctrlToolbar.Appearance = System.Windows.Forms.ToolBarAppearance.Flat;
            this.ctrlToolbar.Buttons.AddRange(new System.Windows.Forms.ToolBarButton[] {
                                                                                           this.ctrlStartBtn,
                                                                                           this.ctrlStopBtn});
            this.ctrlToolbar.DropDownArrows = true;
            this.ctrlToolbar.Location = new System.Drawing.Point(0, 0);
            this.ctrlToolbar.Name = "ctrlToolbar";
            this.ctrlToolbar.ShowToolTips = true;
            this.ctrlToolbar.Size = new System.Drawing.Size(792, 28);
            this.ctrlToolbar.TabIndex = 0;
            this.ctrlToolbar.ButtonClick += new System.Windows.Forms.ToolBarButtonClickEventHandler(this.ctrlToolbar_ButtonClick);
            // 
            // ctrlStartBtn
            // 
            this.ctrlStartBtn.Enabled = false;
            this.ctrlStartBtn.Text = "Start";
            this.ctrlStartBtn.ToolTipText = "Start the capture.";
            // 
            // ctrlStopBtn
            // 
            this.ctrlStopBtn.Text = "Stop";
            this.ctrlStopBtn.ToolTipText = "Stop the capture.";
            // 
            // ctrlAdapters
            // 
            this.ctrlAdapters.CheckOnClick = true;
            this.ctrlAdapters.Dock = System.Windows.Forms.DockStyle.Left;
            this.ctrlAdapters.IntegralHeight = false;
            this.ctrlAdapters.Location = new System.Drawing.Point(0, 28);
            this.ctrlAdapters.Name = "ctrlAdapters";
            this.ctrlAdapters.Size = new System.Drawing.Size(200, 358);
            this.ctrlAdapters.TabIndex = 1;
            this.ctrlAdapters.ItemCheck += new System.Windows.Forms.ItemCheckEventHandler(this.ctrlAdapters_ItemCheck);
            // 
            // ctrlSplitter
            // 
            this.ctrlSplitter.Location = new System.Drawing.Point(200, 28);
            this.ctrlSplitter.Name = "ctrlSplitter";
            this.ctrlSplitter.Size = new System.Drawing.Size(3, 358);
            this.ctrlSplitter.TabIndex = 2;
            this.ctrlSplitter.TabStop = false;
            // 
            // ctrlExtPanel
            // 
            this.ctrlExtPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ctrlExtPanel.Location = new System.Drawing.Point(203, 28);
            this.ctrlExtPanel.Name = "ctrlExtPanel";
            this.ctrlExtPanel.Size = new System.Drawing.Size(589, 358);
            this.ctrlExtPanel.TabIndex = 3;
            // 
            // ctrlLog
            // 
            this.ctrlLog.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.ctrlLog.Location = new System.Drawing.Point(0, 386);
            this.ctrlLog.Multiline = true;
            this.ctrlLog.Name = "ctrlLog";
            this.ctrlLog.ReadOnly = true;
            this.ctrlLog.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.ctrlLog.Size = new System.Drawing.Size(792, 120);
            this.ctrlLog.TabIndex = 4;
            this.ctrlLog.Text = "";
            // 
            // ctrlCommand
            // 
            this.ctrlCommand.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.ctrlCommand.Location = new System.Drawing.Point(0, 506);
            this.ctrlCommand.Name = "ctrlCommand";
            this.ctrlCommand.Size = new System.Drawing.Size(792, 20);
            this.ctrlCommand.TabIndex = 5;
            this.ctrlCommand.Text = "";
            this.ctrlCommand.KeyDown += new System.Windows.Forms.KeyEventHandler(this.ctrlCommand_KeyDown);
            // 
            // ctrlTimer
            // 
            this.ctrlTimer.Enabled = true;
            this.ctrlTimer.Interval = 50;
            this.ctrlTimer.Tick += new System.EventHandler(this.ctrlTimer_Tick);
            // 
            // ctrlForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(792, 526);
            this.Controls.Add(this.ctrlExtPanel);
            this.Controls.Add(this.ctrlSplitter);
            this.Controls.Add(this.ctrlAdapters);
            this.Controls.Add(this.ctrlLog);
            this.Controls.Add(this.ctrlCommand);
            this.Controls.Add(this.ctrlToolbar);
            this.Menu = this.ctrlMainMenu;
            this.Name = "ctrlForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "NDIS Monitor .NET";
            this.Closing += new System.ComponentModel.CancelEventHandler(this.ctrlForm_Closing);
            this.Load += new System.EventHandler(this.ctrlForm_Load);
            this.ResumeLayout(false);

        }
        #endregion

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.Run(new ctrlForm());
        }

        /// <summary>
        /// The NAT address of the loopback trick: the next host address on the loopback adapter's network.
        /// </summary>
        public static uint GenerateLtNatIp(uint ip)
        {
            // Keeps the top 24 bits and adds one to the low byte only, wrapping inside it:
            // 0x7F000001 gives 0x7F000002, and 0x0A0000FF gives 0x0A000000 with no carry into the
            // next byte.
            return (ip & 0xFFFFFF00) | ((ip + 1) & 0xFF);
        }

        public void Log(string s)
        {
            ctrlLog.AppendText(s + "\r\n");
        }

        private void ctrlForm_Load(object sender, System.EventArgs e)
        {
            // Extensions: the public classes of the program folder's assemblies that implement INmExtension and carry ExtensionAttribute.
            foreach (string file in Directory.GetFiles(Path.GetDirectoryName(typeof(ctrlForm).Assembly.Location), "*.dll"))
            {
                // A DLL that cannot be loaded or reflected over is skipped by the empty catch;
                // types already registered from it before the failure stay.
                try
                {
                    foreach (Type t in Assembly.LoadFrom(file).GetExportedTypes())
                    {
                        object[] attrs = t.GetCustomAttributes(typeof(ExtensionAttribute), false);
                        // A type qualifies only as a class with exactly one ExtensionAttribute
                        // that implements INmExtension; the menu item and the Type are added
                        // together so their indexes stay paired.
                        if (t.IsClass && attrs.Length == 1 && typeof(INmExtension).IsAssignableFrom(t))
                        {
                            ctrlExtensionsMenu.MenuItems.Add(((ExtensionAttribute)attrs[0]).Name, new EventHandler(this.ctrlExtensionMenu_Click)).RadioCheck = true;
                            _extensions.Add(t);
                        }
                    }
                }
                catch {}
            }

            // The capture starts before an extension is chosen, so the click below finds Stop
            // enabled and shows the extension with the new protocol list.
            StartCapture();
            // "Standard" first, else the last one found.
            foreach (MenuItem mi in ctrlExtensionsMenu.MenuItems)
                if (mi.Text == "Standard" || mi.Index == ctrlExtensionsMenu.MenuItems.Count - 1)
                {
                    // The last item ends the loop, so an item named Standard, if any, is always
                    // reached first; with no extensions nothing is clicked.
                    mi.PerformClick();
                    break;
                }
        }

        private void ctrlForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The timer stops first so no tick feeds an extension being released; the extension
            // goes before the capture so its Hiding call still sees Stop enabled.
            ctrlTimer.Enabled = false;
            ReleaseExtension();
            StopCapture();
        }

        private void ctrlExtensionMenu_Click(object sender, System.EventArgs e)
        {
            MenuItem mi = (MenuItem)sender;
            // Releasing first also clears _packets and resets the Packets menu, so accepted
            // packets never outlive their extension.
            ReleaseExtension();
            foreach (MenuItem other in ctrlExtensionsMenu.MenuItems)
                other.Checked = (other == mi);
            // A fresh instance is created even when the already checked item is clicked again.
            _ext = (INmExtension)Activator.CreateInstance((Type)_extensions[mi.Index]);
            ((Control)_ext).Dock = DockStyle.Fill;
            ctrlExtPanel.Controls.Add((Control)_ext);
            if (ctrlStopBtn.Enabled) // shown while started; toolbar Stop hides it
                ShowExtension();
        }

        protected void ShowExtension()
        {
            // Reset to Delete all alone so that the extension's Showing adds its own items to a
            // clean menu each time.
            ctrlPacketsMenu.MenuItems.Clear();
            ctrlPacketsMenu.MenuItems.Add(ctrlDeleteAllMenu);
            if (_ext != null)
                _ext.Showing(new LogFn(this.Log), _protList, ctrlPacketsMenu);
        }

        protected void ReleaseExtension()
        {
            if (_ext == null)
                return;
            // Hiding is paired with Showing: both run only while Stop is enabled.
            if (ctrlStopBtn.Enabled)
                _ext.Hiding();
            _ext.Disposing();
            ctrlExtPanel.Controls.Remove((Control)_ext);
            ((Control)_ext).Dispose();
            _ext = null;
            // These packets belong to the extension just removed, so they go with it.
            _packets.Clear();
            ctrlPacketsMenu.MenuItems.Clear();
            ctrlPacketsMenu.MenuItems.Add(ctrlDeleteAllMenu);
        }

        private void ctrlDeleteAllMenu_Click(object sender, System.EventArgs e)
        {
            if (_ext != null)
                _ext.DeleteAllPackets();
            _packets.Clear();
        }

        private void ctrlCommand_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.Handled = true;
                // The extension gets the command first; with no extension, or when it returns
                // false, the text is logged as unhandled, and the box is cleared either way.
                if (_ext == null || !_ext.UserCommand(ctrlCommand.Text))
                    Log("Command not handled: \"" + ctrlCommand.Text + "\".");
                ctrlCommand.Text = "";
            }
        }

        private void ctrlToolbar_ButtonClick(object sender, System.Windows.Forms.ToolBarButtonClickEventArgs e)
        {
            // Start reopens the capture, then shows the current extension with the new protocol
            // list.
            if (e.Button == ctrlStartBtn)
            {
                StartCapture();
                ShowExtension();
            }
            else if (e.Button == ctrlStopBtn)
            {
                // The extension is hidden while the protocol list it was shown with still exists.
                if (_ext != null)
                    _ext.Hiding();
                StopCapture();
            }
            // Whichever button was pressed ends disabled and the other enabled, so Start and Stop
            // alternate.
            ctrlStartBtn.Enabled = (e.Button == ctrlStopBtn);
            ctrlStopBtn.Enabled = (e.Button == ctrlStartBtn);
        }

        private void ctrlAdapters_ItemCheck(object sender, System.Windows.Forms.ItemCheckEventArgs e)
        {
            // ItemCheck fires before the box changes, so the clicked row uses e.NewValue and every
            // other row its current state; row i maps to adapter i because the rows were added in
            // _adapters order.
            ArrayList ordinals = new ArrayList();
            for (int i = 0; i < ctrlAdapters.Items.Count; i++)
                if (i == e.Index ? e.NewValue == CheckState.Checked : ctrlAdapters.GetItemChecked(i))
                    ordinals.Add(((NdisHookStubs.NT_OPEN_ADAPTER)_protList._adapters[i])._dwOrdinal);
            // The whole checked set is sent on every change, and an empty array when the last box
            // is unchecked.
            _protList.Listen((uint[])ordinals.ToArray(typeof(uint)));
        }

        protected void StartCapture()
        {
            // Cleared first so a failed start leaves no adapters to tick.
            ctrlAdapters.Items.Clear();
            // The static settings are read only here, which is why they take effect at the next
            // start.
            _protList = NdisHookStubs.NT_PROTOCOL_LIST.Start((uint)PacketBacklog, UseLt ? LtLoopbackIp : 0, UseLt ? LtNatIp : 0);
            // On failure no thread starts and _protList stays null; StopCapture then returns
            // early, and ShowExtension passes null on to the extension.
            if (_protList == null)
            {
                Log("The capture could not be started: the capture driver is missing, or the rights to use it.");
                return;
            }
            foreach (NdisHookStubs.NT_OPEN_ADAPTER oa in _protList._adapters)
                ctrlAdapters.Items.Add(oa.adapterName);
            _thread = new Thread(new ThreadStart(this.ReadPackets));
            // A background thread, so one still blocked in WaitFor does not keep the process
            // alive.
            _thread.IsBackground = true;
            _thread.Start();
        }

        protected void StopCapture()
        {
            ctrlAdapters.Items.Clear();
            if (_protList == null)
                return;
            // The list is stopped before Join so that WaitFor returns null and the capture
            // thread's loop can end.
            _protList.Stop();
            _thread.Join();
            _protList = null;
        }

        // Capture thread: hands each packet to the UI thread, which takes them on the timer's tick
        // (posting each one would wake Mono's message loop through a loopback socket: more frames to capture).
        protected void ReadPackets()
        {
            NdisHookStubs.NEXT_PACKET np;
            // A null from WaitFor ends the loop and the thread; each packet crosses to the UI
            // thread as an IntPtr and is converted back on dequeue.
            while ((np = NdisHookStubs.NEXT_PACKET.WaitFor()) != null)
                _queue.Enqueue((IntPtr)np);
        }

        private void ctrlTimer_Tick(object sender, System.EventArgs e)
        {
            // Drains everything queued since the last tick, in capture order, on the UI thread.
            while (_queue.Count > 0)
                ProcessNextPacket((NdisHookStubs.NEXT_PACKET)(IntPtr)_queue.Dequeue());
        }

        protected void ProcessNextPacket(NdisHookStubs.NEXT_PACKET np)
        {
            // Frames for which EthernetPacket.GET returns null are still offered, wrapped as a
            // plain RawPacket.
            RawPacket rp = EthernetPacket.GET(np._data);
            if (rp == null)
                rp = new RawPacket(np._data);
            // Because of the short-circuit, _ord advances only when an extension is present; the
            // packet is kept only when the extension returns true.
            if (_ext != null && _ext.ProcessNextPacket(rp, np, ++_ord, DateTime.Now))
                _packets.Add(np);
            // Destroy is called whether or not the packet was kept.
            np.Destroy();
        }

        public void OpenPacketSet(string fileName)
        {
            try
            {
                // Records are read back to back until the stream ends, each through the same path
                // as a live packet, so the current extension filters and numbers them; an error
                // stops at that record and earlier ones stay processed.
                using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                {
                    BinaryReader r = new BinaryReader(fs);
                    while (fs.Position < fs.Length)
                        ProcessNextPacket(NdisHookStubs.NEXT_PACKET.Deserialize(r));
                }
            }
            catch (Exception ex)
            {
                Log("Cannot read the packet set \"" + fileName + "\": " + ex.Message);
            }
        }

        public void SavePacketSet(string fileName)
        {
            try
            {
                // FileMode.Create replaces any existing file; only packets the current extension
                // accepted are written, in the order they were accepted.
                using (FileStream fs = new FileStream(fileName, FileMode.Create))
                {
                    BinaryWriter w = new BinaryWriter(fs);
                    foreach (NdisHookStubs.NEXT_PACKET np in _packets)
                        np.Serialize(w);
                    // Flushed before the using block closes the stream, since the writer itself is
                    // never disposed.
                    w.Flush();
                }
            }
            catch (Exception ex)
            {
                Log("Cannot write the packet set \"" + fileName + "\": " + ex.Message);
            }
        }

        private void ctrlOpenMenu_Click(object sender, System.EventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            if (dlg.ShowDialog(this) == DialogResult.OK)
                OpenPacketSet(dlg.FileName);
        }

        private void ctrlSaveMenu_Click(object sender, System.EventArgs e)
        {
            SaveFileDialog dlg = new SaveFileDialog();
            if (dlg.ShowDialog(this) == DialogResult.OK)
                SavePacketSet(dlg.FileName);
        }

        private void ctrlSettingsMenu_Click(object sender, System.EventArgs e)
        {
            new SettingsWindow().ShowDialog(this);
        }

        private void ctrlExitMenu_Click(object sender, System.EventArgs e)
        {
            Close();
        }
    }
}
