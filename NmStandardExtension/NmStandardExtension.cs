/*
 * A Windows Forms user control that acts as an NDIS Monitor extension and lists captured packets
 * as rows in a details list view. It also lets a user-compiled script take over packet handling
 * and user commands. ProcessNextPacket either builds the row itself or passes a delegate for the
 * built-in row builder to a script method found by reflection. The script source is read from a
 * file beside the executable at construction, edited in a CodeWindow opened from a menu item added
 * in Showing, and written back after each edit. Showing must run before any path that logs,
 * because _logFn is null until then.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Text;
using System.Reflection;

using NdisMonitor;

namespace NmStandardExtension
{
  [NdisMonitor.ExtensionAttribute("Standard")]
  public class NmStandardExtension : System.Windows.Forms.UserControl, INmExtension
  {
    private System.ComponentModel.IContainer components;
    private System.Windows.Forms.ListView ctrlView;
    private System.Windows.Forms.ColumnHeader chOrdinal;
    private System.Windows.Forms.ColumnHeader chTime;
    private System.Windows.Forms.ColumnHeader chSrcDstMAC;
    private System.Windows.Forms.ColumnHeader chSrcDstOther;
    private System.Windows.Forms.ColumnHeader chDesc;
    private System.Windows.Forms.ImageList ilListViewImages;

    /// <summary>
    /// Assigned by Showing; the exception handlers and SaveScriptText call it without a null check.
    /// </summary>
    private LogFn _logFn = null;
    private NdisHookStubs.NT_PROTOCOL_LIST _protList = null;

    public NmStandardExtension()
    {
      // Runs before the controls are built; a missing or unreadable file leaves the script text
      // empty instead of throwing.
      LoadScriptText();
      InitializeComponent();
    }

    protected override void Dispose( bool disposing )
    {
      if(disposing)
      {
        if (components != null) 
          components.Dispose();
      }
      base.Dispose( disposing );
    }

    public bool ProcessNextPacket(RawPacket rp, NdisHookStubs.NEXT_PACKET np, int ord, DateTime tm)
    {
      // With no compiled script method, the built-in row builder runs directly.
      if(_scriptProcessNextPacketFn == null)
        return ProcessNextPacketImpl(rp,np,ord,tm);
      else
      {
        try
        {
          // The script method receives, in order: a delegate to the built-in implementation, the
          // log function and the four packet arguments. It must therefore take six parameters and
          // return bool.
          return (bool) _scriptProcessNextPacketFn.Invoke(_scriptClassObject,new object[] {
                                           new ProcessNextPacketFn(ProcessNextPacketImpl), _logFn, rp, np, ord, tm } );
        }
        catch(Exception ex)
        {
          _logFn("Exception fired when executing \"ProcessNextPacket\" user implementation. Packet discarded...");
          _logFn("=== EXCEPTION DETAILS ===");
          _logFn(ex.ToString());

          // A failing script drops the packet: no row is added unless the script had already
          // called the delegate.
          return false;
        }
      }
    }

    protected bool ProcessNextPacketImpl(RawPacket rp, NdisHookStubs.NEXT_PACKET np, int ord, DateTime tm)
    {
        // Headers are read only from EthernetPacket; for other packet types they stay null and the
        // address columns show "???".
        Ethernet_Base eb = (rp is EthernetPacket) ? ((EthernetPacket) rp)._macHeader : null;
        NetProt_IP ip = (rp is EthernetPacket && ((EthernetPacket) rp)._netHeader!=null && 
                          ((EthernetPacket) rp)._netHeader is NetProt_IP ) ? (NetProt_IP) ((EthernetPacket) rp)._netHeader : null;
        Transport_Protocol tp = (rp is EthernetPacket) ? ((EthernetPacket) rp)._tranHeader : null;
        // The description starts with the data length, e.g. a 60-byte packet gives "60 byte(s)." A
        // protocol suffix is then appended.
        String desc = rp._data.Length.ToString() + " byte(s).";

        if(ip!=null)
        {
          if(tp==null || tp is TranProt_Undefined)
            desc += " Ip protocol = \"" + ip._protocol.ToString() + "\".";
          else
          {
            if(tp is TranProt_ICMP)
              desc += " ICMP ( type = \"" + ((TranProt_ICMP) tp)._type.ToString() + "\" ).";
            else
            {
              if(tp is TranProt_TCP)
                desc += " TCP ( dstPort = " + ((TranProt_TCP) tp)._dstPort.ToString() +
                         " <- srcPort = " + ((TranProt_TCP) tp)._srcPort.ToString() + " ).";
              else
              {
                // A transport header of any other type adds no suffix, leaving only the byte
                // count.
                if(tp is TranProt_UDP)
                  desc += " UDP ( dstPort = " + ((TranProt_UDP) tp)._dstPort.ToString() +
                           " <- srcPort = " + ((TranProt_UDP) tp)._srcPort.ToString() + " ).";
              }
            }
          }
        }
        else
        {
          // Without an IP header, the Ethertype comes from an Ethernet II or SNAP header. Zero,
          // which is also the result with no such header, suppresses the suffix; 2054 prints as "
          // Ethertype = 0x806." because "X" adds no padding.
          ushort us = 0;
          if(eb is Ethernet_II)
            us = ((Ethernet_II) eb)._eType;
          else
            if(eb is Ethernet_SNAP)
              us = ((Ethernet_SNAP) eb)._ethernetIIType;
          if(us!=0)
            desc += " Ethertype = 0x" + us.ToString("X") + ".";
        }

        // The five strings match the five column headers in order. A _bDirection of 0 shows the
        // source MAC and IP; any other value shows the destination.
        String[] sa = new String[5] {
                      "/" + ord.ToString(),
                      tm.ToLongTimeString(),
                      (eb!=null) ? ((np._bDirection==0) ? eb.MacSrcToString() : eb.MacDstToString()) : "???",
                      (ip!=null) ? ((np._bDirection==0) ? ip.SrcIPToString() : ip.DstIPToString()) : "???",
                      desc};

        // Image index 0 or 1 follows the same direction test used for the address columns.
        ListViewItem lvItm = new ListViewItem( sa, (np._bDirection==0) ? 0 : 1);
        // The tag keeps the original arguments so the packet viewer and prev/next stepping can
        // recover the packet from a row.
        lvItm.Tag = new ListViewItemData(rp,np,ord,tm);

        ctrlView.Items.Add(lvItm);

        // AUTOSCROLL !
        if(ctrlView.SelectedItems != null && ctrlView.SelectedItems.Count == 1)
        {
          // A selected row that has scrolled out of the client area is deselected so the next
          // check follows the newest row. A visible selection keeps the view where it is.
          Rectangle boundsOfSelectedItem = ctrlView.SelectedItems[0].Bounds;
          Rectangle boundsOfCtrlView = ctrlView.ClientRectangle;
          if (!boundsOfCtrlView.IntersectsWith(boundsOfSelectedItem))
            ctrlView.SelectedItems[0].Selected = false;
        }
        if(ctrlView.SelectedItems == null || ctrlView.SelectedItems.Count == 0)
          ctrlView.EnsureVisible(ctrlView.Items.Count - 1);

        return true;
    }

    protected void CodeWindowClickHandler(Object sender, EventArgs e)
    {
      CodeWindow codeWindow = new CodeWindow(_scriptText);

      codeWindow.ShowDialog();

      // The text is copied back even when the dialog reports no modification.
      _scriptText = codeWindow._scriptText;
      if(codeWindow._modified)
      {
        // All reflected state is cleared first, so a failure at any later stage leaves both hooks
        // null and the built-in implementations in effect.
        _scriptAssembly = codeWindow._retval;
        _scriptClassType = null;
        _scriptClassObject = null;
        _scriptProcessNextPacketFn = null;
        _scriptUserCommandFn = null;

        if(_scriptAssembly!=null)
         _scriptClassType = _scriptAssembly.GetType("UserHook");

        if(_scriptClassType!=null)
        {
          try
          {
            _scriptClassObject = Activator.CreateInstance(_scriptClassType);
          }
          catch(Exception ex)
          {
            _logFn("Exception fired when trying to create an instance of the \"UserHook\" class...");
            _logFn("=== EXCEPTION DETAILS ===");
            _logFn(ex.ToString());
          }
        }

        if(_scriptClassObject!=null)
        {
          // Methods are looked up only after an instance exists; a name that is not found yields
          // null and keeps the built-in path for that hook alone.
          _scriptProcessNextPacketFn = _scriptClassType.GetMethod("ProcessNextPacket");
          _scriptUserCommandFn = _scriptClassType.GetMethod("UserCommand");
        }
      }
      codeWindow.Dispose();
      // Saved after every close of the dialog, whether or not it was modified.
      SaveScriptText();
    }

    public void Showing(LogFn logFn, NdisHookStubs.NT_PROTOCOL_LIST protList, MenuItem popupMenu)
    {
      _logFn = logFn;
      _protList = protList;

      MenuItem mi = new MenuItem();
      mi.Index = 0;
      mi.Text = "&Code window...";
      mi.Click += new System.EventHandler(this.CodeWindowClickHandler);
      // Inserted at position 0 of the host's popup menu.
      popupMenu.MenuItems.Add(0, mi);

      _logFn("Standard extension v1.00 for NDIS Monitor .NET.");
    }

    public void Hiding()
    {
    }

    public void DeleteAllPackets()
    {
        ctrlView.Items.Clear();
    }

    public void Disposing()
    {
      // Only the source text is stored on disk, not the compiled assembly. The warning appears
      // only when a ProcessNextPacket script method was active.
      if(_scriptProcessNextPacketFn!=null)
        MessageBox.Show("NDIS Monitor is resetting the \"Standard Extension\" state.\n\nYou have successfully compiled a filter logic script in the previous session: the old script will be saved on disk and will be restored automatically in the \"Code Window\" dialog. However YOU NEED TO RECOMPILE IT EXPLICITLY from the \"Code Window\" (pressing Alt+Enter) in order to apply and enforce its filtering logic again in the next capturing session...","Script WARNING");

      ctrlView.Items.Clear();
      _protList = null;
    }

    public bool UserCommand(string s)
    {
      if(_scriptUserCommandFn == null) 
        return UserCommandImpl(s);
      else
      {
        try
        {
          // The script's UserCommand receives a delegate to the built-in handler, the log function
          // and the command string, and must return bool.
          return (bool) _scriptUserCommandFn.Invoke(_scriptClassObject,new object[] {
                                           new UserCommandFn(UserCommandImpl), _logFn, s } );
        }
        catch(Exception ex)
        {
          _logFn("Exception fired when executing \"UserCommand\" user implementation. Command discarded...");
          _logFn("=== EXCEPTION DETAILS ===");
          _logFn(ex.ToString());
          return false;
        }
      }
    }

    protected bool UserCommandImpl(string s)
    {
      // The built-in handler recognises no commands.
      return false;
    }

    #region Component Designer generated code
    private void InitializeComponent()
    {
      this.components = new System.ComponentModel.Container();
      System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(NmStandardExtension));
      this.ctrlView = new System.Windows.Forms.ListView();
      this.chOrdinal = new System.Windows.Forms.ColumnHeader();
      this.chTime = new System.Windows.Forms.ColumnHeader();
      this.chSrcDstMAC = new System.Windows.Forms.ColumnHeader();
      this.chSrcDstOther = new System.Windows.Forms.ColumnHeader();
      this.chDesc = new System.Windows.Forms.ColumnHeader();
      this.ilListViewImages = new System.Windows.Forms.ImageList(this.components);
      this.SuspendLayout();
      // 
      // ctrlView
      // 
      this.ctrlView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																				this.chOrdinal,
																				this.chTime,
																				this.chSrcDstMAC,
																				this.chSrcDstOther,
																				this.chDesc});
      this.ctrlView.Dock = System.Windows.Forms.DockStyle.Fill;
      this.ctrlView.Font = new System.Drawing.Font("Courier New", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
      this.ctrlView.FullRowSelect = true;
      this.ctrlView.HideSelection = false;
      this.ctrlView.Location = new System.Drawing.Point(0, 0);
      this.ctrlView.MultiSelect = false;
      this.ctrlView.Name = "ctrlView";
      this.ctrlView.Size = new System.Drawing.Size(544, 144);
      this.ctrlView.SmallImageList = this.ilListViewImages;
      this.ctrlView.TabIndex = 0;
      this.ctrlView.View = System.Windows.Forms.View.Details;
      this.ctrlView.KeyDown += new System.Windows.Forms.KeyEventHandler(this.ctrlView_KeyDown);
      this.ctrlView.DoubleClick += new System.EventHandler(this.ctrlView_DoubleClick);
      // 
      // chOrdinal
      // 
      this.chOrdinal.Text = "DIR/#";
      this.chOrdinal.Width = 65;
      // 
      // chTime
      // 
      this.chTime.Text = "Time";
      this.chTime.Width = 72;
      // 
      // chSrcDstMAC
      // 
      this.chSrcDstMAC.Text = "Src/Dst MAC";
      this.chSrcDstMAC.Width = 110;
      // 
      // chSrcDstOther
      // 
      this.chSrcDstOther.Text = "Src/Dst Addr";
      this.chSrcDstOther.Width = 125;
      // 
      // chDesc
      // 
      this.chDesc.Text = "Description";
      this.chDesc.Width = 500;
      // 
      // ilListViewImages
      // 
      this.ilListViewImages.ImageSize = new System.Drawing.Size(16, 16);
      this.ilListViewImages.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("ilListViewImages.ImageStream")));
      this.ilListViewImages.TransparentColor = System.Drawing.Color.Transparent;
      // 
      // NmStandardExtension
      // 
      this.Controls.Add(this.ctrlView);
      this.Name = "NmStandardExtension";
      this.Size = new System.Drawing.Size(544, 144);
      this.ResumeLayout(false);

    }
    #endregion

    /// <summary>
    /// Per-row payload stored in ListViewItem.Tag, holding the arguments the row was built from.
    /// </summary>
    protected class ListViewItemData
    {
      public RawPacket _rp;
      public NdisHookStubs.NEXT_PACKET _np;
      public int _ord;
      public DateTime _tm;

      public ListViewItemData(RawPacket rp, NdisHookStubs.NEXT_PACKET np, int ord, DateTime tm)
      {
        _rp = rp;
        _np = np;
        _ord = ord;
        _tm = tm;
      }
    }

    private void ctrlView_DoubleClick(object sender, System.EventArgs e)
    {
      // MultiSelect is off, so at most one row can be selected.
      if(ctrlView.SelectedItems != null && ctrlView.SelectedItems.Count == 1)
      {
        ListViewItem lvItm = ctrlView.SelectedItems[0];
        ListViewItemData lviData = (ListViewItemData) lvItm.Tag;

        // The viewer is given GetPrevOrNextPacket so it can step through rows while the dialog is
        // open.
        dlgPacketViewer viewer = new dlgPacketViewer(lviData._rp,new dlgPacketViewer.GetPrevOrNextPacketDelegate(GetPrevOrNextPacket));
        viewer.ShowDialog();
        viewer.Dispose();
      }
    }

    /// <summary>
    /// A dir of 0 steps to the previous row; any other value steps to the next. Because MultiSelect
    /// is off, selecting the new row replaces the old one. With 10 rows, none selected and dir 0,
    /// row 9 is selected, then row 8, whose packet is returned. With dir 1 in the same case, row 9
    /// is selected but nothing follows it, so null is returned.
    /// </summary>
    protected RawPacket GetPrevOrNextPacket(int dir)
    {
      if(ctrlView.Items.Count>0 && ctrlView.SelectedItems != null && ctrlView.SelectedItems.Count==0)
        ctrlView.Items[ctrlView.Items.Count - 1].Selected = true;
      if(ctrlView.SelectedItems != null && ctrlView.SelectedItems.Count == 1)
      {
        bool b = false;
        int i = ctrlView.SelectedItems[0].Index;
        if(dir==0)
        {
          if(i != 0)
          {
            ctrlView.Items[i-1].Selected = true;
            b = true;
          }
        }
        else
        {
          if(i < ctrlView.Items.Count-1)
          {
            ctrlView.Items[i+1].Selected = true;
            b = true;
          }
        }
        if(b)
          return ((ListViewItemData) ctrlView.SelectedItems[0].Tag)._rp;
      }
      return null;
    }

    private void ctrlView_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
    {
      // Enter reuses the double-click handler, which ignores its arguments.
      if(e.KeyCode==Keys.Enter)
        ctrlView_DoubleClick(null,null);
    }

    protected string ScriptFileName
    {
      get
      {
        // Built from the executable's directory, adding a separator when it has no trailing slash,
        // e.g. "C:\App" gives "C:\App\StandardExtScript.cs".
        String s = Path.GetDirectoryName(Application.ExecutablePath);
        if(s[s.Length-1]!='\\' && s[s.Length-1]!='/')
         s+=Path.DirectorySeparatorChar;
        s+="StandardExtScript.cs";
        return s;
      }
    }

    protected void LoadScriptText()
    {
      _scriptText = "";
      StreamReader sr = null;
      try
      {
        sr = new  StreamReader (ScriptFileName, Encoding.UTF8);
        _scriptText = sr.ReadToEnd();
      }
      catch {}
      finally
      {
        if(sr!=null)
          sr.Close();
      }
    }

    protected void SaveScriptText()
    {
      StreamWriter sw = null;
      try
      {
        // false overwrites any existing file instead of appending.
        sw = new  System.IO.StreamWriter (ScriptFileName, false, Encoding.UTF8);
        sw.Write(_scriptText);
      }
      catch(Exception ex)
      {
        _logFn("Cannot save the script \"" + ScriptFileName + "\": " + ex.Message);
      }
      finally
      {
        if(sw!=null)
          sw.Close();
      }
    }

    protected string  _scriptText = null;

    /// <summary>
    /// Replaced from the CodeWindow result only when the dialog reports a modification.
    /// </summary>
    protected Assembly _scriptAssembly = null;
    protected Type _scriptClassType = null;
    protected object _scriptClassObject = null;
    /// <summary>
    /// A null value in either MethodInfo field routes that entry point to its built-in
    /// implementation.
    /// </summary>
    protected MethodInfo _scriptProcessNextPacketFn = null;
    protected MethodInfo _scriptUserCommandFn = null;
  }
}
