/*
 * Hosts an editor for the packet filter C# script and compiles its text in memory into an
 * assembly, which callers read from _retval after the window closes. Compiling is started by the
 * toolbar button or Alt+Enter. A successful compile stores the assembly and clears the pane's
 * Modified flag. A failed compile opens an ErrorsWindow, which calls back into GoToLine to move
 * the caret to a reported position. On load, a wizard combo and link are added to the toolbar;
 * they hand off to FilterWizard, which pastes generated code at the caret.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.CSharp;
using System.CodeDom.Compiler;
using System.Reflection;
using System.ComponentModel;
using System.CodeDom;

namespace NdisMonitor
{
	/// <summary>
	/// Summary description for CodeWindow.
	/// </summary>
	public class CodeWindow : System.Windows.Forms.Form
	{
		private System.Windows.Forms.ToolBar ctrlToolbar;
		private System.Windows.Forms.TextBox ctrlCodePane;
		private System.Windows.Forms.ToolBarButton ctrlCompile;
		private System.Windows.Forms.ImageList ilToolbarImages;
		private System.Windows.Forms.StatusBar ctrlStatusBar;
		private System.Windows.Forms.ToolBarButton toolBarSep1;

		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;
		/// <summary>
		/// The errors window from the last failed compile, or null; it is disposed before each new
		/// compile and when this window closes.
		/// </summary>
		protected ErrorsWindow _dlg = null;
		/// <summary>
		/// The assembly from the latest successful compile; it is reset to null on every compile
		/// attempt, so a failed compile leaves it null.
		/// </summary>
		public Assembly _retval = null;
		/// <summary>
		/// Holds the source passed in, and after a close that is not cancelled it holds the pane's
		/// final text.
		/// </summary>
		public string _scriptText = null;
		/// <summary>
		/// Set once any compile has been attempted from this window, whatever its outcome.
		/// </summary>
		public bool _modified = false;

		public CodeWindow(string scriptText)
		{
			_scriptText = scriptText;
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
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
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(CodeWindow));
			this.ctrlToolbar = new System.Windows.Forms.ToolBar();
			this.ctrlCompile = new System.Windows.Forms.ToolBarButton();
			this.ilToolbarImages = new System.Windows.Forms.ImageList(this.components);
			this.ctrlCodePane = new System.Windows.Forms.TextBox();
			this.ctrlStatusBar = new System.Windows.Forms.StatusBar();
			this.toolBarSep1 = new System.Windows.Forms.ToolBarButton();
			this.SuspendLayout();
			// 
			// ctrlToolbar
			// 
			this.ctrlToolbar.Appearance = System.Windows.Forms.ToolBarAppearance.Flat;
			this.ctrlToolbar.Buttons.AddRange(new System.Windows.Forms.ToolBarButton[] {
																						   this.ctrlCompile,
																						   this.toolBarSep1});
			this.ctrlToolbar.ButtonSize = new System.Drawing.Size(16, 16);
			this.ctrlToolbar.DropDownArrows = true;
			this.ctrlToolbar.ImageList = this.ilToolbarImages;
			this.ctrlToolbar.Location = new System.Drawing.Point(0, 0);
			this.ctrlToolbar.Name = "ctrlToolbar";
			this.ctrlToolbar.ShowToolTips = true;
			this.ctrlToolbar.Size = new System.Drawing.Size(648, 28);
			this.ctrlToolbar.TabIndex = 0;
			this.ctrlToolbar.ButtonClick += new System.Windows.Forms.ToolBarButtonClickEventHandler(this.ctrlToolbar_ButtonClick);
			// 
			// ctrlCompile
			// 
			this.ctrlCompile.ImageIndex = 0;
			this.ctrlCompile.ToolTipText = "Compile...";
			// 
			// ilToolbarImages
			// 
			this.ilToolbarImages.ImageSize = new System.Drawing.Size(16, 16);
			this.ilToolbarImages.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("ilToolbarImages.ImageStream")));
			this.ilToolbarImages.TransparentColor = System.Drawing.Color.Transparent;
			// 
			// ctrlCodePane
			// 
			this.ctrlCodePane.AcceptsTab = true;
			this.ctrlCodePane.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
				| System.Windows.Forms.AnchorStyles.Left)
				| System.Windows.Forms.AnchorStyles.Right));
			this.ctrlCodePane.Font = new System.Drawing.Font("Courier New", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.ctrlCodePane.Location = new System.Drawing.Point(0, 28);
			this.ctrlCodePane.Multiline = true;
			this.ctrlCodePane.Name = "ctrlCodePane";
			this.ctrlCodePane.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.ctrlCodePane.Size = new System.Drawing.Size(648, 323);
			this.ctrlCodePane.TabIndex = 1;
			this.ctrlCodePane.Text = "";
			this.ctrlCodePane.WordWrap = false;
			this.ctrlCodePane.KeyDown += new System.Windows.Forms.KeyEventHandler(this.ctrlCodePane_KeyDown);
			// 
			// ctrlStatusBar
			// 
			this.ctrlStatusBar.Location = new System.Drawing.Point(0, 351);
			this.ctrlStatusBar.Name = "ctrlStatusBar";
			this.ctrlStatusBar.Size = new System.Drawing.Size(648, 22);
			this.ctrlStatusBar.TabIndex = 2;
			this.ctrlStatusBar.Text = "Press Alt+Enter to compile. --Warning-- the script must be compiled at least once" +
				" from this window in order to be used.";
			// 
			// toolBarSep1
			// 
			this.toolBarSep1.Style = System.Windows.Forms.ToolBarButtonStyle.Separator;
			// 
			// CodeWindow
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(648, 373);
			this.Controls.Add(this.ctrlStatusBar);
			this.Controls.Add(this.ctrlCodePane);
			this.Controls.Add(this.ctrlToolbar);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "CodeWindow";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "C# Code Window";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.CodeWindow_Closing);
			this.Load += new System.EventHandler(this.CodeWindow_Load);
			this.Closed += new System.EventHandler(this.CodeWindow_Closed);
			this.ResumeLayout(false);

		}
		#endregion

		/////////////////////////////////////////////////////////////////////////////////////
		protected void Compile()
		{
			_modified = true;

			// References include NmExtension.dll so the script can use this library's types.
			CSharpCodeProvider codeProvider = new CSharpCodeProvider();
			ICodeCompiler codeCompiler = codeProvider.CreateCompiler();
			CompilerParameters compileParams = new CompilerParameters();
			compileParams.GenerateExecutable = false;
			compileParams.GenerateInMemory = true;
			compileParams.IncludeDebugInformation = true;
			compileParams.ReferencedAssemblies.Add("System.dll");
			compileParams.ReferencedAssemblies.Add("System.Data.dll");
			compileParams.ReferencedAssemblies.Add("System.Drawing.dll");
			compileParams.ReferencedAssemblies.Add("System.Windows.Forms.dll");
			compileParams.ReferencedAssemblies.Add("System.Xml.dll");
			compileParams.ReferencedAssemblies.Add("NmExtension.dll");

			CompilerResults cr = codeCompiler.CompileAssemblyFromSource(compileParams, ctrlCodePane.Text);

			// Cleared before the result is checked so an earlier assembly never outlives a failed
			// compile.
			_retval = null;

			if (_dlg != null)
			{
				_dlg.Dispose();
				_dlg = null;
			}

			if (cr.Errors.Count == 0)
			{
				MessageBox.Show("Compilation successful.", "NDIS Monitor");
				// Clearing Modified stops the close prompt until the text is edited again.
				ctrlCodePane.Modified = false;
				_retval = cr.CompiledAssembly;
			}
			else
			{
				// The errors window is modeless and gets this window so it can call GoToLine and
				// Activate on it.
				_dlg = new ErrorsWindow(cr, this);
				_dlg.Show();
			}
		}

		private void ctrlToolbar_ButtonClick(object sender, System.Windows.Forms.ToolBarButtonClickEventArgs e)
		{
			if (e.Button == ctrlCompile)
				Compile();
		}

		private void ctrlCodePane_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			if (e.KeyCode == Keys.Enter && e.Alt && !e.Control && !e.Shift)
			{
				// Marking the key handled keeps Alt+Enter from inserting a newline into the pane.
				e.Handled = true;
				Compile();
			}
		}

		private void CodeWindow_Closed(object sender, System.EventArgs e)
		{
			if (_dlg != null)
			{
				_dlg.Dispose();
				_dlg = null;
			}
		}

		public void GoToLine(CompilerError err)
		{
			int col = err.Column;
			int line = err.Line;
			string txt = ctrlCodePane.Text;
			int pos = 0;
			foreach (char c in txt)
			{
				if (c == '\n')
				{
					line--;
					if (line <= 0)
						break;
					// Each new line starts counting from the full column again, but only the
					// target line (line == 1) can end the walk on a column.
					col = err.Column;
				}
				else if (c != '\r')
				{
					col--;
					if (col <= 0 && line == 1)
						break;
				}
				++pos;
			}
			ctrlCodePane.SelectionStart = pos;
			ctrlCodePane.SelectionLength = 0;
			ctrlCodePane.ScrollToCaret();
		}

		private void CodeWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Modified is true when the text changed after the last successful compile, including
			// when that compile failed.
			if (ctrlCodePane.Modified)
			{
				DialogResult  res = MessageBox.Show("The code pane contents were not compiled and/or there were errors.\r\n\r\nDo you want to exit anyway ?", "NDIS Monitor", MessageBoxButtons.YesNo);
				if (res == DialogResult.No)
					e.Cancel = true;
			}
			// The text is copied only when the close goes ahead, so a cancelled close leaves
			// _scriptText unchanged.
			if (!e.Cancel)
				_scriptText = ctrlCodePane.Text;
		}

		private void CodeWindow_Load(object sender, System.EventArgs e)
		{
			ctrlCodePane.Text = _scriptText;
			ctrlCodePane.SelectionStart = 0;
			ctrlCodePane.SelectionLength = 0;
			ctrlCodePane.ScrollToCaret();

			Label lb = new Label();
			lb.Text = "Filter code wizard:";
			lb.AutoSize = true;
			// The wizard controls go right of the separator and are centred in its height, plus
			// one pixel.
			lb.Left = toolBarSep1.Rectangle.Left + toolBarSep1.Rectangle.Width;
			lb.Top = (toolBarSep1.Rectangle.Height - lb.Height) / 2 + 1;
			// The order of these adds matters: the label is toolbar control 0 and the combo is
			// control 1, which wizBtn_Click relies on.
			ctrlToolbar.Controls.Add(lb);

			ComboBox cb = new ComboBox();
			cb.DropDownStyle = ComboBoxStyle.DropDownList;
			cb.Sorted = false;
			cb.Left = lb.Left + lb.Width;
			cb.Width = 430;
			// Index 0 is a placeholder that shows help; the filter entries from PopulateCb follow
			// it at index 1 and on.
			cb.Items.Add(" >>> select a filter from the list and press the button / select this option for help <<< ");
			FilterWizard.PopulateCb(cb);
			cb.SelectedIndex = 0;
			ctrlToolbar.Controls.Add(cb);

			LinkLabel ll = new LinkLabel();
			ll.LinkClicked += new LinkLabelLinkClickedEventHandler(this.wizBtn_Click);
			ll.Text = "Create";
			ll.AutoSize = true;
			ll.Left = cb.Left + cb.Width + 5;
			ll.Width = 55;
			ll.Top = (toolBarSep1.Rectangle.Height - ll.Height) / 2 + 1;
			ctrlToolbar.Controls.Add(ll);

			ctrlCodePane.TabIndex = 0;
			cb.TabIndex = 1;
		}

		private void wizBtn_Click(object sender, LinkLabelLinkClickedEventArgs e)
		{
			// This is the combo added second in CodeWindow_Load.
			ComboBox cb = (ComboBox) ctrlToolbar.Controls[1];
			if (cb.SelectedIndex == 0)
			{
				MessageBox.Show(
"In order to use the \"Filter Code Wizard\" and the \"C# Window\" features, you should know a bit of the C# language.\n"
+ "\n"

+ "From the \"C# Window\" dialog you can setup a filter logic for the incoming and outcoming packets passing through the selected adapters. "
+ "The code defined in the \"ProcessNextPacket\" function is called in the following conditions:\n"
+ "\n"
+ "(x) when a new packet arrives or is sent through the specified adapters.\n"
+ "(x) when loading a packet set file (from the File->Open dialog). In this case each packet read from the file is filtered by the \"ProcessNextPacket\" function logic that can be defined here.\n"
+ "\n"
+ "Conversely the \"Filter Code Wizard\" feature of NDIS Monitor is a tool that can be used for generating filter code logic on the fly. By selecting the desired filter from the wizard combo box, it is possible to generate filter code for new packets on the fly. The generated code is inserted at the current cursor position inside the code window.",
				"NDIS Monitor HELP for Filter Code Wizard");
			}
			else
			{
				// Create inserts generated code at the pane's caret through a modal dialog; focus
				// then returns to the pane.
				FilterWizard.Create(cb, ctrlCodePane);
				ctrlCodePane.Focus();
			}
		}
	}
}
