/*
 * Lists the compiler errors and warnings from one CompilerResults, with errors first, and shows
 * their counts in the status bar. Each row's Tag keeps its CompilerError. When a row is
 * double-clicked or Enter is pressed, the row's error goes to the owning CodeWindow's GoToLine and
 * that window is activated. Escape just activates the code window.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.CodeDom.Compiler;
using System.CodeDom;

namespace NdisMonitor
{
	/// <summary>
	/// Summary description for ErrorsWindow.
	/// </summary>
	public class ErrorsWindow : System.Windows.Forms.Form
	{
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.Windows.Forms.StatusBar ctrlStatusBar;
		private System.Windows.Forms.ListView ctrlList;
		private System.Windows.Forms.ColumnHeader chIsError;
		private System.Windows.Forms.ColumnHeader chPosInSource;
		private System.Windows.Forms.ColumnHeader chMessage;
		private System.Windows.Forms.ImageList ilListViewImages;
		private System.ComponentModel.IContainer components;

		private CompilerResults _res = null;
		/// <summary>
		/// The code window that opened this list; it receives caret moves and activation.
		/// </summary>
		private CodeWindow _caller = null;


		public ErrorsWindow(CompilerResults res, CodeWindow caller)
		{
			_res = res;
			_caller = caller;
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
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(ErrorsWindow));
			this.ctrlStatusBar = new System.Windows.Forms.StatusBar();
			this.ctrlList = new System.Windows.Forms.ListView();
			this.chIsError = new System.Windows.Forms.ColumnHeader();
			this.chPosInSource = new System.Windows.Forms.ColumnHeader();
			this.chMessage = new System.Windows.Forms.ColumnHeader();
			this.ilListViewImages = new System.Windows.Forms.ImageList(this.components);
			this.SuspendLayout();
			// 
			// ctrlStatusBar
			// 
			this.ctrlStatusBar.Location = new System.Drawing.Point(0, 251);
			this.ctrlStatusBar.Name = "ctrlStatusBar";
			this.ctrlStatusBar.Size = new System.Drawing.Size(488, 22);
			this.ctrlStatusBar.TabIndex = 1;
			// 
			// ctrlList
			// 
			this.ctrlList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																					   this.chIsError,
																					   this.chPosInSource,
																					   this.chMessage});
			this.ctrlList.Dock = System.Windows.Forms.DockStyle.Fill;
			this.ctrlList.Font = new System.Drawing.Font("Verdana", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.ctrlList.FullRowSelect = true;
			this.ctrlList.GridLines = true;
			this.ctrlList.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
			this.ctrlList.HideSelection = false;
			this.ctrlList.Location = new System.Drawing.Point(0, 0);
			this.ctrlList.MultiSelect = false;
			this.ctrlList.Name = "ctrlList";
			this.ctrlList.Scrollable = true;
			this.ctrlList.Size = new System.Drawing.Size(488, 251);
			this.ctrlList.SmallImageList = this.ilListViewImages;
			this.ctrlList.TabIndex = 2;
			this.ctrlList.View = System.Windows.Forms.View.Details;
			this.ctrlList.KeyDown += new System.Windows.Forms.KeyEventHandler(this.ctrlList_KeyDown);
			this.ctrlList.DoubleClick += new System.EventHandler(this.ctrlList_DoubleClick);
			// 
			// chIsError
			// 
			this.chIsError.Width = 18;
			// 
			// chPosInSource
			// 
			this.chPosInSource.Width = 100;
			// 
			// chMessage
			// 
			this.chMessage.Width = 500;
			// 
			// ilListViewImages
			// 
			this.ilListViewImages.ImageSize = new System.Drawing.Size(16, 16);
			this.ilListViewImages.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("ilListViewImages.ImageStream")));
			this.ilListViewImages.TransparentColor = System.Drawing.Color.Transparent;
			// 
			// ErrorsWindow
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(488, 273);
			this.Controls.Add(this.ctrlList);
			this.Controls.Add(this.ctrlStatusBar);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "ErrorsWindow";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Compiler Results";
			this.Load += new System.EventHandler(this.ErrorsWindow_Load);
			this.ResumeLayout(false);

		}
		#endregion

		private void ErrorsWindow_Load(object sender, System.EventArgs e)
		{
			if (_res != null)
			{
				// Every entry starts as an error, and each warning then moves one count across;
				// for example, 3 entries with 1 warning show 2 errors and 1 warning.
				int errors = (_res.Errors == null ? 0 : _res.Errors.Count);
				int warnings = 0;
				if (errors != 0)
				{
					foreach(CompilerError err in _res.Errors)
					{
						if (err.IsWarning)
						{
							--errors;
							++warnings;
						}
					}
				}
				ctrlStatusBar.Text = errors.ToString() + " error(s), " + warnings.ToString() + " warning(s). Double-click on error to edit code.";

				if (errors != 0)
				{
					foreach(CompilerError err in _res.Errors)
					{
						if (err.IsWarning == false)
						{
							string [] sa = { "", "Ln " + err.Line.ToString() + ", Col " + err.Column.ToString(), err.ErrorText };
							// Errors get image 0 from the list's image list; warnings are added
							// with no image.
							ListViewItem item = new ListViewItem(sa, 0);
							item.Tag = err;
							ctrlList.Items.Add(item);
						}
					}
				}

				if (warnings != 0)
				{
					foreach(CompilerError err in _res.Errors)
					{
						if (err.IsWarning == true)
						{
							string [] sa = { "", "Ln " + err.Line.ToString() + ", Col " + err.Column.ToString(), err.ErrorText };
							ListViewItem item = new ListViewItem(sa);
							item.Tag = err;
							ctrlList.Items.Add(item);
						}
					}
				}
			}
		}

		protected void GoToLine()
		{
			// Exactly one selected row is needed, because its Tag gives the position to go to.
			if (ctrlList.SelectedItems != null && ctrlList.SelectedItems.Count == 1)
			{
				CompilerError err = (CompilerError)ctrlList.SelectedItems[0].Tag;
				_caller.GoToLine(err);
				_caller.Activate();
			}     
		}

		private void ctrlList_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			if (e.KeyCode == Keys.Escape)
				_caller.Activate();
			else if (e.KeyCode == Keys.Enter)
				GoToLine();
		}

		private void ctrlList_DoubleClick(object sender, System.EventArgs e)
		{
			GoToLine();
		}
	}
}
