using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace NdisMonitor
{
	/// <summary>
	/// Summary description for FilterWizCtrl00.
	/// </summary>
	public class FilterWizCtrl00 : UserControl, FilterWizard.IWizCtrl
	{
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.Windows.Forms.TextBox ctrlDest;
		private System.Windows.Forms.Label label;
		private System.ComponentModel.Container components = null;

		private FilterWizard.SWizCtrl _info;

		public FilterWizCtrl00()
		{
			// This call is required by the Windows.Forms Designer.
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

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.ctrlDest = new System.Windows.Forms.TextBox();
			this.label = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// ctrlDest
			// 
			this.ctrlDest.Location = new System.Drawing.Point(64, 56);
			this.ctrlDest.Name = "ctrlDest";
			this.ctrlDest.Size = new System.Drawing.Size(208, 20);
			this.ctrlDest.TabIndex = 0;
			this.ctrlDest.Text = "";
			// 
			// label
			// 
			this.label.AutoSize = true;
			this.label.Location = new System.Drawing.Point(64, 40);
			this.label.Name = "label";
			this.label.Size = new System.Drawing.Size(143, 16);
			this.label.TabIndex = 1;
			this.label.Text = "TCP DEST Port (incoming):";
			// 
			// FilterWizCtrl00
			// 
			this.Controls.Add(this.label);
			this.Controls.Add(this.ctrlDest);
			this.Name = "FilterWizCtrl00";
			this.Size = new System.Drawing.Size(360, 168);
			this.ResumeLayout(false);

		}
		#endregion

		///////////////////////////////////////////////////////////////////////////////////////
		void FilterWizard.IWizCtrl.Init(FilterWizard.SWizCtrl info)
		{
			_info = info;
		}

		///////////////////////////////////////////////////////////////////////////////////////
		void FilterWizard.IWizCtrl.Generate(TextBox tb)
		{
			// With an empty port box nothing is inserted and the text box stays unchanged.
			if (ctrlDest.Text.Length != 0)
			{
				string code = "";
				code += "if ( rp is EthernetPacket && ((EthernetPacket)rp)._tranHeader is TranProt_TCP )\r\n";
				code += "{\r\n";
				code += "  TranProt_TCP  tcp = (TranProt_TCP) ((EthernetPacket)rp)._tranHeader;\r\n";
				// Only received TCP packets with a matching destination port reach impl; all
				// others return false.
				code += "  if ( np._bDirection == 0 /*RECV*/ && ";
				// The port text is copied verbatim into the generated source, so it is compiled
				// exactly as typed.
				code += "tcp._dstPort==" + ctrlDest.Text;
				code += " )\r\n";
				code += "    return impl( rp, np, ord, tm );\r\n";
				code += "}\r\n";
				code += "return false;\r\n";

				// Insertion dans le texte de l'emplacement courant
				tb.SelectedText = code;
				// Setting SelectedText replaced the current selection; Modified marks the text box
				// as changed.
				tb.Modified = true;
			}
		}
	}
}
