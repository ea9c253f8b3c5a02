/*
 * A wizard page that turns a UDP destination port into filter source text and puts it into a text
 * box. Init keeps the wizard info it is handed. Generate builds a snippet that matches Ethernet
 * packets with a UDP transport header, a _bDirection of zero and the given destination port. On a
 * match the snippet calls impl; otherwise it returns false.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

using static NdisMonitor.FilterWizard;

namespace NdisMonitor
{
	/// <summary>
	/// Summary description for FilterWizCtrl02.
	/// </summary>
	public class FilterWizCtrl02 : System.Windows.Forms.UserControl, IWizCtrl
	{
        private System.Windows.Forms.TextBox ctrlDest;
        private System.Windows.Forms.Label label1;

        private SWizCtrl _info;

		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public FilterWizCtrl02()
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
				if (components != null) 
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
            this.label1 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // ctrlDest
            // 
            this.ctrlDest.Location = new System.Drawing.Point(64, 56);
            this.ctrlDest.Name = "ctrlDest";
            this.ctrlDest.Size = new System.Drawing.Size(208, 20);
            this.ctrlDest.TabIndex = 1;
            this.ctrlDest.Text = "";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(64, 40);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(144, 16);
            this.label1.TabIndex = 2;
            this.label1.Text = "UDP DEST Port (incoming):";
            // 
            // FilterWizCtrl02
            // 
            this.Controls.Add(this.label1);
            this.Controls.Add(this.ctrlDest);
            this.Name = "FilterWizCtrl02";
            this.Size = new System.Drawing.Size(360, 168);
            this.ResumeLayout(false);

        }
		#endregion



        void IWizCtrl.Init( SWizCtrl info )
        {
            _info = info;
        }

        void IWizCtrl.Generate( TextBox tb )
        {
            // The port is the only criterion, so an empty box produces no snippet.
            if ( ctrlDest.Text.Length == 0 )
                return;

            String s = "";
            s += "if ( rp is EthernetPacket && ((EthernetPacket)rp)._tranHeader is TranProt_UDP )\r\n";
            s += "{\r\n";
            s += "  TranProt_UDP  udp = (TranProt_UDP) ((EthernetPacket)rp)._tranHeader;\r\n";
            // Unlike the TCP and outgoing-UDP pages, the snippet tests for direction equal to
            // zero.
            s += "  if ( np._bDirection == 0 /*RECV*/ && ";
            // The port text is inserted as typed. For example, 53 yields "udp._dstPort==53 )".
            s += "udp._dstPort==" + ctrlDest.Text;
            s += " )\r\n";
            s += "    return impl( rp, np, ord, tm );\r\n";
            s += "}\r\n";
            s += "return false;\r\n";

            // The snippet replaces the current selection in the target box, and the box is marked
            // as changed.
            tb.SelectedText = s;
            tb.Modified = true;
        }
	}
}
