/*
 * A wizard page that turns a UDP destination port, a destination IP address, or both, into filter
 * source text and inserts it into a text box. Generate follows the same pattern as the TCP page.
 * The snippet requires a UDP transport header, declares only the header variables whose fields
 * were filled in, and joins the conditions after a nonzero _bDirection test. When the condition
 * holds, the snippet calls impl; otherwise it returns false.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

using static NdisMonitor.FilterWizard;

namespace NdisMonitor
{
	/// <summary>
	/// Summary description for FilterWizCtrl03.
	/// </summary>
	public class FilterWizCtrl03 : System.Windows.Forms.UserControl, IWizCtrl
	{
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.TextBox ctrlIp;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox ctrlDest;

        private SWizCtrl _info;

		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public FilterWizCtrl03()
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
            this.label3 = new System.Windows.Forms.Label();
            this.ctrlIp = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.ctrlDest = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // label3
            // 
            this.label3.Location = new System.Drawing.Point(192, 120);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(160, 40);
            this.label3.TabIndex = 10;
            this.label3.Text = "NOTE: you can specify the port or the IP address or both.";
            // 
            // ctrlIp
            // 
            this.ctrlIp.Location = new System.Drawing.Point(64, 80);
            this.ctrlIp.Name = "ctrlIp";
            this.ctrlIp.Size = new System.Drawing.Size(208, 20);
            this.ctrlIp.TabIndex = 9;
            this.ctrlIp.Text = "";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(64, 64);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(125, 16);
            this.label2.TabIndex = 8;
            this.label2.Text = "IP Address (outcoming):";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(64, 16);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(151, 16);
            this.label1.TabIndex = 7;
            this.label1.Text = "UDP DEST Port (outcoming):";
            // 
            // ctrlDest
            // 
            this.ctrlDest.Location = new System.Drawing.Point(64, 32);
            this.ctrlDest.Name = "ctrlDest";
            this.ctrlDest.Size = new System.Drawing.Size(208, 20);
            this.ctrlDest.TabIndex = 6;
            this.ctrlDest.Text = "";
            // 
            // FilterWizCtrl03
            // 
            this.Controls.Add(this.label3);
            this.Controls.Add(this.ctrlIp);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.ctrlDest);
            this.Name = "FilterWizCtrl03";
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
            // If neither field is filled in, nothing is generated.
            if ( ctrlDest.Text.Length == 0 && ctrlIp.Text.Length == 0 )
                return;

            String s = "";
            s += "if ( rp is EthernetPacket && ((EthernetPacket)rp)._tranHeader is TranProt_UDP )\r\n";
            s += "{\r\n";
            // The UDP cast is emitted only when a port is given, and the IP cast only when an
            // address is given, so no unused variable appears in the snippet.
            if ( ctrlDest.Text.Length > 0 )
            s += "  TranProt_UDP  udp = (TranProt_UDP) ((EthernetPacket)rp)._tranHeader;\r\n";
            if ( ctrlIp.Text.Length > 0 )
            s += "  NetProt_IP  ip = (NetProt_IP) ((EthernetPacket)rp)._netHeader;\r\n";
            s += "  if ( np._bDirection != 0 /*SENT*/ && ";
            // " && " goes between the two conditions only when both are present. For example, port
            // 53 alone gives "udp._dstPort==53 )".
            if ( ctrlDest.Text.Length > 0 )
            {
                s += "udp._dstPort==" + ctrlDest.Text;
                if ( ctrlIp.Text.Length > 0 )
                s += " && ";
            }
            // The address text is wrapped in quotes and compared against the string form of the
            // destination IP.
            if ( ctrlIp.Text.Length > 0 )
            s += "ip.DstIPToString() == \"" + ctrlIp.Text + "\"";
            s += " )\r\n";
            s += "    return impl( rp, np, ord, tm );\r\n";
            s += "}\r\n";
            s += "return false;\r\n";

            // Assigning SelectedText replaces the selection or inserts at the caret, and the box
            // is marked as changed.
            tb.SelectedText = s;
            tb.Modified = true;
        }
	}
}
