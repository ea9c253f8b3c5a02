/*
 * A modal dialog that hosts one filter code generator, chosen from an entry in CodeWindow's wizard
 * combo. PopulateCb fills the combo with SWizCtrl entries, each pairing a description with a
 * control class name. Create opens the dialog for the selected entry, and SetInfo must run before
 * ShowDialog because the Load handler reads both fields. On load, the named UserControl is created
 * by reflection, placed in the panel and given its entry through Init. Generate passes the code
 * pane to that control, which writes code at the caret.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace NdisMonitor
{
	/// <summary>
	/// Summary description for FilterWizard.
	/// </summary>
	public class FilterWizard : System.Windows.Forms.Form
	{
		///////////////////////////////////////////////////////////////////////////////////////
		protected const string _descr00 = "must be Ethernet/TCP, incoming at a specific DEST port.";
		protected const string _descr01 = "must be Ethernet/TCP, outcoming to a specific DEST port and/or IP addr.";
		protected const string _descr02 = "must be Ethernet/UDP, incoming at a specific DEST port.";
		protected const string _descr03 = "must be Ethernet/UDP, outcoming to a specific DEST port and/or IP addr.";
		protected const string _descr04 = "must contain a particular byte sequence.";

		///////////////////////////////////////////////////////////////////////////////////////
		internal struct SWizCtrl
		{
			/// <summary>
			/// Shown in the combo through ToString and in the dialog heading.
			/// </summary>
			public string desc;
			/// <summary>
			/// A class name inside the NdisMonitor namespace; the Load handler creates a control
			/// from it, so the class must be a UserControl that implements IWizCtrl.
			/// </summary>
			public string type;

			internal SWizCtrl(string desc, string type)
			{
				this.desc = desc;
				this.type = type;
			}

			public override string ToString()
			{
				return desc;
			}
		}


		///////////////////////////////////////////////////////////////////////////////////////
		internal interface IWizCtrl
		{
			void Init(SWizCtrl info);
			/// <summary>
			/// Writes generated code into the given text box, as FilterWizCtrl00 does by replacing
			/// the current selection.
			/// </summary>
			void Generate(TextBox tb);
		}

		private System.Windows.Forms.Panel ctrlContainer;
		private System.Windows.Forms.Label ctrlType;
		private System.Windows.Forms.Button ctrlGenerate;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		private System.Windows.Forms.Label label1;

		private TextBox _tb = null;
		private SWizCtrl _ctrl;

		public FilterWizard()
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
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(FilterWizard));
			this.ctrlContainer = new System.Windows.Forms.Panel();
			this.ctrlType = new System.Windows.Forms.Label();
			this.ctrlGenerate = new System.Windows.Forms.Button();
			this.label1 = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// ctrlContainer
			// 
			this.ctrlContainer.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
			this.ctrlContainer.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.ctrlContainer.Location = new System.Drawing.Point(0, 40);
			this.ctrlContainer.Name = "ctrlContainer";
			this.ctrlContainer.Size = new System.Drawing.Size(360, 168);
			this.ctrlContainer.TabIndex = 0;
			// 
			// ctrlType
			// 
			this.ctrlType.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
			this.ctrlType.Location = new System.Drawing.Point(0, 0);
			this.ctrlType.Name = "ctrlType";
			this.ctrlType.Size = new System.Drawing.Size(360, 40);
			this.ctrlType.TabIndex = 1;
			this.ctrlType.Text = "label1";
			this.ctrlType.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// ctrlGenerate
			// 
			this.ctrlGenerate.Location = new System.Drawing.Point(280, 224);
			this.ctrlGenerate.Name = "ctrlGenerate";
			this.ctrlGenerate.TabIndex = 2;
			this.ctrlGenerate.Text = "Generate !";
			this.ctrlGenerate.Click += new System.EventHandler(this.ctrlGenerate_Click);
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(8, 216);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(216, 32);
			this.label1.TabIndex = 3;
			this.label1.Text = "Note that the code will be pasted at the current cursor position ...";
			this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// FilterWizard
			// 
			this.AcceptButton = this.ctrlGenerate;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(360, 255);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.ctrlGenerate);
			this.Controls.Add(this.ctrlType);
			this.Controls.Add(this.ctrlContainer);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "FilterWizard";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Filter Code Wizard";
			this.Load += new System.EventHandler(this.FilterWizard_Load);
			this.ResumeLayout(false);

		}
		#endregion

		///////////////////////////////////////////////////////////////////////////////////////
		public static void PopulateCb(ComboBox cb)
		{
			// These entries follow CodeWindow's placeholder, so combo index 1 is the first of
			// them.
			cb.Items.Add(new SWizCtrl(_descr00, "FilterWizCtrl00"));
			cb.Items.Add(new SWizCtrl(_descr01, "FilterWizCtrl01"));
			cb.Items.Add(new SWizCtrl(_descr02, "FilterWizCtrl02"));
			cb.Items.Add(new SWizCtrl(_descr03, "FilterWizCtrl03"));
			cb.Items.Add(new SWizCtrl(_descr04, "FilterWizCtrl04"));
		}

		///////////////////////////////////////////////////////////////////////////////////////
		public static void Create(ComboBox cb, TextBox tb)
		{
			// Index 0 is the help placeholder, so it opens no dialog.
			if (cb.SelectedIndex > 0)
			{
				SWizCtrl info = (SWizCtrl)cb.SelectedItem;
				FilterWizard dlg = new FilterWizard();
				dlg.SetInfo(info, tb);
				dlg.ShowDialog();
				dlg.Dispose();
			}
		}

		///////////////////////////////////////////////////////////////////////////////////////
		internal void SetInfo(SWizCtrl ctrl, TextBox tb)
		{
			_ctrl = ctrl;
			_tb = tb;
		}

		///////////////////////////////////////////////////////////////////////////////////////
		private void FilterWizard_Load(object sender, System.EventArgs e)
		{
			ctrlType.Text = "Type: " + _ctrl.desc;
			// Type.GetType with a namespace-qualified name and no assembly name looks in the
			// executing assembly and mscorlib.
			UserControl ctrl = (UserControl)Activator.CreateInstance(Type.GetType("NdisMonitor." + _ctrl.type));
			ctrlContainer.Controls.Add(ctrl);
			((IWizCtrl)ctrl).Init(_ctrl);
		}

		///////////////////////////////////////////////////////////////////////////////////////
		private void ctrlGenerate_Click(object sender, System.EventArgs e)
		{
			// The panel's only child is the control added in FilterWizard_Load.
			IWizCtrl ctrl = (IWizCtrl)ctrlContainer.Controls[0];
			ctrl.Generate(_tb);
			Close();
			_tb.Focus();
		}
	}
}
