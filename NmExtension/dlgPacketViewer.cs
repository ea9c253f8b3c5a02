/*
 * Shows one raw packet as a hex dump above a list of its parsed parts and fields, and moves to the
 * previous or next packet through a caller-supplied delegate. LoadRp fills both views from _rp.
 * Picking a list entry recolors the hex dump so the whole part shows white on red and the chosen
 * field white on black. Highlighting maps byte offsets to text positions using the fixed row
 * layout LoadRp writes, so the two must stay in step. Toolbar buttons and F3/F4, caught by a
 * message filter registered while the form is open, trigger navigation.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Reflection;
using System.Text;
using System.Runtime.InteropServices;

namespace NdisMonitor
{
	/// <summary>
	/// Summary description for dlgPacketViewer.
	/// </summary>
	public class dlgPacketViewer : System.Windows.Forms.Form, System.Windows.Forms.IMessageFilter
	{
		private System.Windows.Forms.RichTextBox ctrlHexView;
		private System.Windows.Forms.ListBox ctrlDetails;
		private System.Windows.Forms.ToolBar ctrlToolbar;
		private System.Windows.Forms.Splitter ctrlSplitter;
		private System.Windows.Forms.ImageList toolbarImgs;
		private System.Windows.Forms.ToolBarButton ctrlUpBtn;
		private System.Windows.Forms.ToolBarButton ctrlDownBtn;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;
		private RawPacket _rp = null;
		private GetPrevOrNextPacketDelegate _pnp = null;

		/// <summary>
		/// Called with 0 for previous and 1 for next; a null result keeps the current packet on
		/// screen.
		/// </summary>
		public delegate RawPacket GetPrevOrNextPacketDelegate(int dir);

		public dlgPacketViewer(RawPacket rp, GetPrevOrNextPacketDelegate pnp)
		{
			_rp = rp; _pnp = pnp;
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
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(dlgPacketViewer));
			this.ctrlHexView = new System.Windows.Forms.RichTextBox();
			this.ctrlDetails = new System.Windows.Forms.ListBox();
			this.ctrlToolbar = new System.Windows.Forms.ToolBar();
			this.ctrlUpBtn = new System.Windows.Forms.ToolBarButton();
			this.ctrlDownBtn = new System.Windows.Forms.ToolBarButton();
			this.toolbarImgs = new System.Windows.Forms.ImageList(this.components);
			this.ctrlSplitter = new System.Windows.Forms.Splitter();
			this.SuspendLayout();
			// 
			// ctrlHexView
			// 
			this.ctrlHexView.BackColor = System.Drawing.Color.FromArgb(((System.Byte)(240)), ((System.Byte)(240)), ((System.Byte)(210)));
			this.ctrlHexView.Dock = System.Windows.Forms.DockStyle.Top;
			this.ctrlHexView.Font = new System.Drawing.Font("Courier New", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.ctrlHexView.Location = new System.Drawing.Point(0, 28);
			this.ctrlHexView.Name = "ctrlHexView";
			this.ctrlHexView.ReadOnly = true;
			this.ctrlHexView.ShowSelectionMargin = true;
			this.ctrlHexView.Size = new System.Drawing.Size(568, 150);
			this.ctrlHexView.TabIndex = 6;
			this.ctrlHexView.Text = "";
			this.ctrlHexView.WordWrap = false;
			// 
			// ctrlDetails
			// 
			this.ctrlDetails.Dock = System.Windows.Forms.DockStyle.Fill;
			this.ctrlDetails.Font = new System.Drawing.Font("Courier New", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.ctrlDetails.IntegralHeight = false;
			this.ctrlDetails.ItemHeight = 14;
			this.ctrlDetails.Location = new System.Drawing.Point(0, 181);
			this.ctrlDetails.Name = "ctrlDetails";
			this.ctrlDetails.Size = new System.Drawing.Size(568, 208);
			this.ctrlDetails.TabIndex = 0;
			this.ctrlDetails.SelectedIndexChanged += new System.EventHandler(this.ctrlDetails_SelectedIndexChanged);
			// 
			// ctrlToolbar
			// 
			this.ctrlToolbar.Appearance = System.Windows.Forms.ToolBarAppearance.Flat;
			this.ctrlToolbar.Buttons.AddRange(new System.Windows.Forms.ToolBarButton[] {
																						   this.ctrlUpBtn,
																						   this.ctrlDownBtn});
			this.ctrlToolbar.ButtonSize = new System.Drawing.Size(16, 16);
			this.ctrlToolbar.DropDownArrows = true;
			this.ctrlToolbar.ImageList = this.toolbarImgs;
			this.ctrlToolbar.Location = new System.Drawing.Point(0, 0);
			this.ctrlToolbar.Name = "ctrlToolbar";
			this.ctrlToolbar.ShowToolTips = true;
			this.ctrlToolbar.Size = new System.Drawing.Size(568, 28);
			this.ctrlToolbar.TabIndex = 2;
			this.ctrlToolbar.ButtonClick += new System.Windows.Forms.ToolBarButtonClickEventHandler(this.ctrlToolbar_ButtonClick);
			// 
			// ctrlUpBtn
			// 
			this.ctrlUpBtn.ImageIndex = 0;
			this.ctrlUpBtn.ToolTipText = "Go to the previous packet (F3).";
			// 
			// ctrlDownBtn
			// 
			this.ctrlDownBtn.ImageIndex = 1;
			this.ctrlDownBtn.ToolTipText = "Go to the next packet (F4).";
			// 
			// toolbarImgs
			// 
			this.toolbarImgs.ImageSize = new System.Drawing.Size(16, 16);
			this.toolbarImgs.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("toolbarImgs.ImageStream")));
			this.toolbarImgs.TransparentColor = System.Drawing.Color.Transparent;
			// 
			// ctrlSplitter
			// 
			this.ctrlSplitter.Dock = System.Windows.Forms.DockStyle.Top;
			this.ctrlSplitter.Location = new System.Drawing.Point(0, 178);
			this.ctrlSplitter.Name = "ctrlSplitter";
			this.ctrlSplitter.Size = new System.Drawing.Size(568, 3);
			this.ctrlSplitter.TabIndex = 3;
			this.ctrlSplitter.TabStop = false;
			// 
			// dlgPacketViewer
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(568, 389);
			this.Controls.Add(this.ctrlDetails);
			this.Controls.Add(this.ctrlSplitter);
			this.Controls.Add(this.ctrlHexView);
			this.Controls.Add(this.ctrlToolbar);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "dlgPacketViewer";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Packet Viewer";
			this.Load += new System.EventHandler(this.dlgPacketViewer_Load);
			this.Closed += new System.EventHandler(this.dlgPacketViewer_Closed);
			this.ResumeLayout(false);

		}
		#endregion

		private void dlgPacketViewer_Load(object sender, System.EventArgs e)
		{
			// The filter is removed in the Closed handler; until then it sees key presses for
			// every window on this thread's message loop.
			Application.AddMessageFilter(this);
			LoadRp();
		}

		protected void LoadRp()
		{
			//Clear details:
			ctrlDetails.Items.Clear();

			//Hex view:
			StringBuilder sb = new StringBuilder(); int offset = 0; string chars = "";
			// Each row is an 8-digit hex offset and two spaces, then 16 bytes in hex with an extra
			// gap after the eighth, then two spaces, 16 text characters and one space. The
			// highlighting code assumes exactly this layout.
			foreach (byte b in _rp._data) {
				if ((offset%16) == 0) {
					//New line: begin.
					if (offset != 0) {
						//New line: end of previous line.
						sb.Append("  "+chars+" ");
						sb.Append("\r\n");
					}
					//New line: begin of new line.
					sb.Append(offset.ToString("X8")+"  ");
					chars = "";
				}

				sb.Append(b.ToString("X2"));
				// No separator follows the 16th byte of a row or the packet's last byte, and the
				// 8th byte gets two spaces.
				if (((offset+1)%16)!=0 && offset!=_rp._data.Length-1) {
					if (((offset+1)%8)==0)
						sb.Append(" ");
					sb.Append(" ");
				}

				//Handle ascii:
				if (b <= 32)
					chars += ".";
				else chars += (char)b;

				offset++;
			}

			//Handle missing chars for last line:
			if (chars.Length!=0)
			{
				// Pads a short last row so its text column lines up. With 20 bytes the last row
				// holds 4, so spaces = 12 and 12*3+1 = 37 blanks replace the missing hex, then 12
				// more pad the text column; a full last row gets no padding.
				int spaces = (16-(offset%16))%16;
				int codeSpaces = spaces*3;
				if (spaces>=8) codeSpaces++;
				for (int i = 0; i < codeSpaces; i++)
					sb.Append(' ');

				sb.Append("  "+chars+" ");

				for (int i = 0; i < spaces; i++)
					sb.Append(' ');
			}

			ctrlHexView.Text = sb.ToString();

			//Info view:
			Packet_Part[] parts = _rp.GetParts();
			// A null parts array gets a single placeholder line instead of part entries.
			if (parts == null)
				ctrlDetails.Items.Add(">> RawPacket provides no meaningful information <<");
			else
			{
				foreach (Packet_Part part in parts)
				{
					Type t = part.GetType();
					ArrayList al = new ArrayList();
					// Offset of this part within the packet bytes, stored with each entry so
					// selecting it can highlight the right hex.
					int baseOffset = RawPacket.GetTotalLength(parts, part, false);
					// Collecting the type chain and walking it from the root down lists base-class
					// parts and fields before those added by subclasses; types without exactly one
					// PartInfo attribute add nothing.
					for (Type s = t; s != null; s=s.BaseType)
						al.Add(s);
					for (int i = al.Count-1; i >= 0; i--)
					{
						Type r = (Type)al[i];
						Attribute[] attrs = Attribute.GetCustomAttributes(r, typeof(PartInfoAttribute));
						if (attrs != null && attrs.Length == 1)
						{
							PartInfoAttribute partInfo = (PartInfoAttribute)attrs[0];
							ctrlDetails.Items.Add(new DetailsElement(part, partInfo, null, baseOffset, null));
							FieldInfo[] fields = r.GetFields();
							// GetFields also returns inherited public fields; keeping only those
							// declared on r stops each field from being listed again under every
							// subclass.
							foreach (FieldInfo f in fields)
								if (f.DeclaringType == r) 
								{
									attrs = Attribute.GetCustomAttributes(f, typeof(FieldInfoAttribute));
									if (attrs != null && attrs.Length==1)
									{
										FieldInfoAttribute fieldInfo = (FieldInfoAttribute)attrs[0];
										ctrlDetails.Items.Add(new DetailsElement(part, partInfo, fieldInfo, baseOffset, f));
									}
								}
						}
					}
				}
			}
		}

		protected void SetSelectionStart(int selStartX, int selStartY)
		{
			// A full row is 10 offset characters, 48 hex characters, 19 text characters and a line
			// break counted as one character in the control's selection positions, hence 78 per
			// row.
			ctrlHexView.SelectionStart = (selStartY * 78) + selStartX;
		}

		protected void SetSelectionLength(int len)
		{
			ctrlHexView.SelectionLength = len;
		}

		protected void HighlightSelText(Color clrFore, Color clrBack)
		{
			RichTextBox_Interop.CHARFORMAT2 fmt = new RichTextBox_Interop.CHARFORMAT2();
			// cbSize must hold the marshaled size for the message to be accepted, and dwMask
			// limits the change to text and background color of the current selection.
			fmt.cbSize = Marshal.SizeOf(fmt);
			fmt.dwMask = RichTextBox_Interop.CFM_COLOR | RichTextBox_Interop.CFM_BACKCOLOR;
			fmt.crTextColor = ColorTranslator.ToOle(clrFore);
			fmt.crBackColor = ColorTranslator.ToOle(clrBack);
			RichTextBox_Interop.CHARFORMAT2_Funcs.SendMessageA(this.ctrlHexView.Handle, RichTextBox_Interop.EM_SETCHARFORMAT, RichTextBox_Interop.SCF_SELECTION, ref fmt);
		}

		protected void HighlightText(int selStartX, int selStartY, int len, Color clrFore, Color clrBack)
		{
			SetSelectionStart(selStartX, selStartY);
			SetSelectionLength(len);
			HighlightSelText(clrFore, clrBack);
		}

		protected void HighlightBytes(int offset, int size, Color clrFore, Color clrBack)
		{
			if (size == 0) return;
			// Maps a byte offset to its hex digits: offset 20 is row 1, column 4, starting at text
			// column 10+12 = 22, and columns 8 to 15 shift one further for the mid-row gap.
			int col = offset % 16;
			int row = offset / 16;
			int startX = 10+(col*3);
			if (col >= 8) startX++;

			int lastOffset = offset + size - 1;
			int lastCol = lastOffset % 16;
			int lastRow = lastOffset / 16;
			int endx = 10+(lastCol*3);
			if (lastCol >= 8) endx++;

			int len; 
			// On one row the length ends at the last byte's second digit. Otherwise the first row
			// runs to column 58, the end of the hex area; middle rows cover all 48 hex characters,
			// and the last row runs from column 10 through its last byte, endx-10+2 characters.
			if (row == lastRow) 
				len = (endx-startX+2);
			else 
				len = 58-startX;
			HighlightText(startX, row, len, clrFore, clrBack);
			
			if (row != lastRow)
			{
				for (int i = row+1; i <= (lastRow-1); i++)
					HighlightText(10, i, 48, clrFore, clrBack);
				HighlightText(10, lastRow, endx-8, clrFore, clrBack);
			}
		}

		private void ctrlDetails_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			int idx = ctrlDetails.SelectedIndex;
			if (idx != -1)
			{
				//Grab selected item:
				DetailsElement del = (DetailsElement)ctrlDetails.Items[idx];

				//Do selection and coloring:
				RichTextBox_Interop.LockWindowUpdate(ctrlHexView.Handle);
				// Window updates stay locked while every color is reset and repainted, and the
				// finally unlocks even if highlighting throws.
				try {
					// Resetting the whole text to the control's own colors first removes the
					// previous entry's highlight.
					ctrlHexView.SelectAll();
					HighlightSelText(ctrlHexView.ForeColor, ctrlHexView.BackColor);
					int baseOffset = del._baseOffset; int size = del._part._length;
					HighlightBytes(baseOffset, size, Color.White, Color.Red);
					// The field is painted after the part so its black background shows on top of
					// the red.
					if (del._fieldInfo != null)
						HighlightBytes(baseOffset+del._fieldInfo.Offset, del._fieldSize, Color.White, Color.Black);
					// Collapsing the selection leaves only the colors visible.
					SetSelectionLength(0);
				} finally {
					RichTextBox_Interop.LockWindowUpdate(IntPtr.Zero);
				}
			}
		}

		/// <summary>
		/// One line of the details list: a part header when _fieldInfo is null, otherwise a field
		/// whose size and formatted value are worked out once at construction.
		/// </summary>
		internal class DetailsElement
		{
			public Packet_Part _part = null;
			public PartInfoAttribute _partInfo = null;
			public FieldInfoAttribute _fieldInfo = null;
			public int _baseOffset = 0;
			public FieldInfo _field = null;
			public int _fieldSize = 0;
			public string _valueAsString = null;

			public DetailsElement(Packet_Part part, PartInfoAttribute partInfo, FieldInfoAttribute fieldInfo, int baseOffset, FieldInfo field)
			{
				_part = part; _partInfo = partInfo; _fieldInfo = fieldInfo; _baseOffset = baseOffset; _field = field;
				if (_field != null && _fieldInfo != null)
				{
					object o = _field.GetValue(_part);
					// Size comes from the attribute, else from the method named by FieldSizeFn,
					// else from the value. A bool counts 1 and other values their marshaled size;
					// when SizeOf throws, a byte array uses its length and anything else 0.
					if (_fieldInfo.Size != -1) _fieldSize = _fieldInfo.Size;
					else if (_fieldInfo.FieldSizeFn != null) {
						try {
							_fieldSize = (int)_part.GetType().GetMethod(_fieldInfo.FieldSizeFn).Invoke(_part, null);
						} catch {
							_fieldSize = 0;
						}
					}
					else {
						try {
							if (o.GetType() == typeof(bool)) _fieldSize = 1;
							else _fieldSize = Marshal.SizeOf(o);
						} catch {
							if (o.GetType() == typeof(byte[])) _fieldSize = ((byte[])o).Length;
							else _fieldSize = 0;
						}
					}
					// Without a PrintFn, numbers print as fixed-width hex, so a ushort 80 shows as
					// 0x0050, and a byte array shows as comma-separated pairs such as 0A,FF.
					if (_fieldInfo.PrintFn != null) {
						try {
							_valueAsString = (string)_part.GetType().GetMethod(_fieldInfo.PrintFn).Invoke(_part, null);
						} catch {
							_valueAsString = null;
						}
					} else {
						if (o.GetType() == typeof(byte))
							_valueAsString = "0x"+((byte)o).ToString("X2");
						else if (o.GetType() == typeof(ushort))
							_valueAsString = "0x"+((ushort)o).ToString("X4");
						else if (o.GetType() == typeof(uint))
							_valueAsString = "0x"+((uint)o).ToString("X8");
						else if (o.GetType() == typeof(byte[]))
						{
							byte[] b = (byte[])o; string s = "";
							for (int i = 0; i < b.Length; i++)
								s += b[i].ToString("X2")+((i==b.Length-1)?"":",");
							_valueAsString = s;
						}
						else _valueAsString = o.ToString();
					}
				}
			}

			public override string ToString()
			{
				string s = "";
				if (_partInfo != null && _fieldInfo == null)
					s = _partInfo.Name;
				else if (_fieldInfo != null) {
					s = "\t"+_fieldInfo.Name+" = ";
					// Fields with no size or no value text show ??? in place of a value.
					if (_fieldSize == 0 || _valueAsString == null || _valueAsString.Length==0) s += "???";
					else s += _valueAsString;
				}
				return s;
			}
		} //End of class

		protected void PrevPacket()
		{
			if (_pnp != null)
			{
				RawPacket rp = _pnp.Invoke(0/*Prev*/);
				if (rp != null) { _rp = rp; LoadRp(); }
			}
		}

		protected void NextPacket()
		{
			if (_pnp != null)
			{
				RawPacket rp = _pnp.Invoke(1/*Next*/);
				if (rp != null) { _rp = rp; LoadRp(); }
			}
		}

		private void ctrlToolbar_ButtonClick(object sender, System.Windows.Forms.ToolBarButtonClickEventArgs e)
		{
			if (e.Button == ctrlUpBtn) PrevPacket();
			else if (e.Button == ctrlDownBtn) NextPacket();
		}
	
		/// <summary>
		/// Returning true consumes F3 or F4 so the focused control never sees it; any other message
		/// passes on.
		/// </summary>
		public bool PreFilterMessage(ref System.Windows.Forms.Message m)
		{
 			switch (m.Msg)
			{
				case 0x100: //WM_KEYDOWN
					if (m.WParam == (IntPtr)Keys.F3)
					{
						PrevPacket();
						return true;
					}
					else if (m.WParam == (IntPtr)Keys.F4)
					{
						NextPacket();
						return true;
					}
					break;
			}
			return false;
		}
		private void dlgPacketViewer_Closed(object sender, System.EventArgs e)
		{
			// Removing the filter stops a closed dialog from still catching F3 and F4.
			Application.RemoveMessageFilter(this);
		}
	}

	internal class RichTextBox_Interop
	{
		internal const int CFM_COLOR			= 0x40000000;
		internal const int CFM_BACKCOLOR		= 0x04000000;
		internal const int EM_SETCHARFORMAT		= 0x0444;
		internal const int SCF_SELECTION		= 1;

		/// <summary>
		/// Field order and types mirror the Win32 CHARFORMAT2 layout, with the face name marshaled
		/// as a 32-character inline buffer, so HighlightSelText can pass it by reference to the
		/// control.
		/// </summary>
		internal struct CHARFORMAT2 
		{
			public int     cbSize;
			public Int32   dwMask;
			public Int32   dwEffects;
			public Int32   yHeight;
			public Int32   yOffset;
			public Int32   crTextColor;
			public byte    bCharSet;
			public byte    bPitchAndFamily;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst=32)] public string szFaceName;
			public Int16   wWeight;
			public Int16   sSpacing;
			public Int32   crBackColor;
			public Int32   lcid;
			public Int32   dwReserved;
			public Int16   sStyle;
			public Int16   wKerning;
			public byte    bUnderlineType;
			public byte    bAnimation;
			public byte    bRevAuthor;
			public byte    bReserved1;
		};

		internal class CHARFORMAT2_Funcs
		{
			[DllImport("user32.dll")]
			internal static extern IntPtr SendMessageA (IntPtr hWnd,uint Msg,uint wParam,ref CHARFORMAT2 lParam); 
		}

		[DllImport("user32.dll", EntryPoint="LockWindowUpdate")]
		internal static extern bool LockWindowUpdate(IntPtr hWndLock);
	}

} //End of namespace
