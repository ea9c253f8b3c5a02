/*
 * A fixed-size settings dialog that loads capture options from ctrlForm when it opens, lets the
 * user edit the packet backlog, the loopback-trick switch and a loopback adapter IP, and writes
 * them back only when OK passes every check. IP addresses are held as unsigned 32-bit values with
 * the first dotted octet in the top byte, and IpStringToUInt and UIntToIpString convert between
 * that form and text. Editing the loopback IP box recomputes the read-only NAT IP preview through
 * ctrlForm.GenerateLtNatIp.
 */
namespace NdisMonitor
{
    using System;
    using System.Drawing;
    using System.ComponentModel;
    using System.Resources;
    using System.Windows.Forms;

    /// <summary>
    /// Summary description for SettingsWindow.
    /// </summary>
    public class SettingsWindow : System.Windows.Forms.Form
    {
        System.Windows.Forms.TextBox ctrlBacklog;
        System.Windows.Forms.Label ctrlLabel;
        System.Windows.Forms.Button ctrlOk;
        System.Windows.Forms.Label ctrlWarning;
        System.Windows.Forms.Button ctrlCancel;
        System.Windows.Forms.GroupBox ctrlGroup00;
        System.Windows.Forms.CheckBox ctrlUseLt;
        System.Windows.Forms.Label ctrlInfo00;
        System.Windows.Forms.TextBox ctrlLoopbackIp;
        System.Windows.Forms.Label ctrlInfo01;
        System.Windows.Forms.TextBox ctrlNatIp;
        System.Windows.Forms.GroupBox ctrlGroup01;
        System.Windows.Forms.Label ctrlLtNote;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

        public SettingsWindow()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
        }
        #region Windows Form Designer generated code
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

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            ResourceManager resources = new ResourceManager(typeof(SettingsWindow));
            this.ctrlBacklog = new TextBox();
            this.ctrlLabel = new Label();
            this.ctrlOk = new Button();
            this.ctrlWarning = new Label();
            this.ctrlGroup00 = new GroupBox();
            this.ctrlCancel = new Button();
            this.ctrlUseLt = new CheckBox();
            this.ctrlInfo00 = new Label();
            this.ctrlLoopbackIp = new TextBox();
            this.ctrlInfo01 = new Label();
            this.ctrlNatIp = new TextBox();
            this.ctrlGroup01 = new GroupBox();
            this.ctrlLtNote = new Label();
            this.ctrlGroup00.SuspendLayout();
            this.ctrlGroup01.SuspendLayout();
            this.SuspendLayout();
            // 
            // ctrlBacklog
            // 
            this.ctrlBacklog.Location = new Point(236, 20);
            this.ctrlBacklog.Name = "ctrlBacklog";
            this.ctrlBacklog.Size = new Size(48, 20);
            this.ctrlBacklog.TabIndex = 2;
            this.ctrlBacklog.Text = "";
            // 
            // ctrlLabel
            // 
            this.ctrlLabel.AutoSize = true;
            this.ctrlLabel.Location = new Point(76, 24);
            this.ctrlLabel.Name = "ctrlLabel";
            this.ctrlLabel.Size = new Size(150, 16);
            this.ctrlLabel.TabIndex = 1;
            this.ctrlLabel.Text = "Kernel driver packet backlog:";
            // 
            // ctrlOk
            // 
            this.ctrlOk.Location = new Point(208, 360);
            this.ctrlOk.Name = "ctrlOk";
            this.ctrlOk.TabIndex = 11;
            this.ctrlOk.Text = "OK";
            this.ctrlOk.Click += new EventHandler(this.ctrlOk_Click);
            // 
            // ctrlWarning
            // 
            this.ctrlWarning.Location = new Point(8, 48);
            this.ctrlWarning.Name = "ctrlWarning";
            this.ctrlWarning.Size = new Size(344, 40);
            this.ctrlWarning.TabIndex = 3;
            this.ctrlWarning.Text = "Warning: if you change the kernel driver packet backlog you need to stop and restart the capture through the \"stop\" and \"start\" buttons in the toolbar in order to make the changes effective.";

            // 
            // ctrlGroup00
            // 
            this.ctrlGroup00.Controls.Add(this.ctrlBacklog);
            this.ctrlGroup00.Controls.Add(this.ctrlLabel);
            this.ctrlGroup00.Controls.Add(this.ctrlWarning);
            this.ctrlGroup00.Location = new Point(8, 8);
            this.ctrlGroup00.Name = "ctrlGroup00";
            this.ctrlGroup00.Size = new Size(360, 96);
            this.ctrlGroup00.TabIndex = 0;
            this.ctrlGroup00.TabStop = false;
            this.ctrlGroup00.Text = "Initialization";
            // 
            // ctrlCancel
            // 
            this.ctrlCancel.Location = new Point(296, 360);
            this.ctrlCancel.Name = "ctrlCancel";
            this.ctrlCancel.TabIndex = 12;
            this.ctrlCancel.Text = "Cancel";
            this.ctrlCancel.Click += new EventHandler(this.ctrlCancel_Click);
            // 
            // ctrlUseLt
            // 
            this.ctrlUseLt.Location = new Point(80, 136);
            this.ctrlUseLt.Name = "ctrlUseLt";
            this.ctrlUseLt.Size = new Size(200, 16);
            this.ctrlUseLt.TabIndex = 5;
            this.ctrlUseLt.Text = "Activate Loopback Adapter Trick";
            // 
            // ctrlInfo00
            // 
            this.ctrlInfo00.AutoSize = true;
            this.ctrlInfo00.Location = new Point(25, 164);
            this.ctrlInfo00.Name = "ctrlInfo00";
            this.ctrlInfo00.Size = new Size(113, 16);
            this.ctrlInfo00.TabIndex = 6;
            this.ctrlInfo00.Text = "Loopback Adapter IP:";
            // 
            // ctrlLoopbackIp
            // 
            this.ctrlLoopbackIp.Location = new Point(152, 160);
            this.ctrlLoopbackIp.Name = "ctrlLoopbackIp";
            this.ctrlLoopbackIp.Size = new Size(160, 20);
            this.ctrlLoopbackIp.TabIndex = 7;
            this.ctrlLoopbackIp.Text = "";
            this.ctrlLoopbackIp.TextChanged += new EventHandler(this.ctrlLoopbackIp_TextChanged);
            // 
            // ctrlInfo01
            // 
            this.ctrlInfo01.AutoSize = true;
            this.ctrlInfo01.Location = new Point(40, 188);
            this.ctrlInfo01.Name = "ctrlInfo01";
            this.ctrlInfo01.Size = new Size(96, 16);
            this.ctrlInfo01.TabIndex = 8;
            this.ctrlInfo01.Text = "Loopback NAT IP:";
            // 
            // ctrlNatIp
            // 
            this.ctrlNatIp.Location = new Point(152, 184);
            this.ctrlNatIp.Name = "ctrlNatIp";
            this.ctrlNatIp.ReadOnly = true;
            this.ctrlNatIp.Size = new Size(160, 20);
            this.ctrlNatIp.TabIndex = 9;
            this.ctrlNatIp.Text = "";
            // 
            // ctrlGroup01
            // 
            this.ctrlGroup01.Controls.Add(this.ctrlLtNote);
            this.ctrlGroup01.Location = new Point(8, 112);
            this.ctrlGroup01.Name = "ctrlGroup01";
            this.ctrlGroup01.Size = new Size(360, 232);
            this.ctrlGroup01.TabIndex = 4;
            this.ctrlGroup01.TabStop = false;
            this.ctrlGroup01.Text = "Loopback Trick";
            // 
            // ctrlLtNote
            // 
            this.ctrlLtNote.Location = new Point(8, 104);
            this.ctrlLtNote.Name = "ctrlLtNote";
            this.ctrlLtNote.Size = new Size(344, 120);
            this.ctrlLtNote.TabIndex = 10;
            this.ctrlLtNote.Text = "This NDIS Monitor absolutely unique feature allows to catch and log loopback exchange of packets on the same machine through the use of a special NATed IP address in place of the usual localhost 127.0.0.1 address or of the loopback adapter address itself. All you have to do is use the \"Loopback NAT IP\" address above for referencing the local host. Note: the Microsoft Loopback Adapter needs to be installed in order to use this feature. If you change something in the configuration of this feature you need to stop and restart the capture in order to make the changes effective.";
            // 
            // SettingsWindow
            // 
            this.AcceptButton = this.ctrlOk;
            this.AutoScaleBaseSize = new Size(5, 13);
            this.ClientSize = new Size(376, 391);
            this.ControlBox = false;
            this.Controls.Add(this.ctrlNatIp);
            this.Controls.Add(this.ctrlInfo01);
            this.Controls.Add(this.ctrlLoopbackIp);
            this.Controls.Add(this.ctrlInfo00);
            this.Controls.Add(this.ctrlUseLt);
            this.Controls.Add(this.ctrlCancel);
            this.Controls.Add(this.ctrlGroup00);
            this.Controls.Add(this.ctrlGroup01);
            this.Controls.Add(this.ctrlOk);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SettingsWindow";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Settings";
            this.Load += new EventHandler(this.SettingsWindow_Load);
            this.ctrlGroup00.ResumeLayout(false);
            this.ctrlGroup01.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion

        private void SettingsWindow_Load(object sender, System.EventArgs e)
        {
            ctrlBacklog.Text = ctrlForm.PacketBacklog.ToString();
            ctrlUseLt.Checked = ctrlForm.UseLt;

            // Setting this text raises ctrlLoopbackIp_TextChanged, which fills the NAT box with a
            // freshly generated address; the next line then replaces it with the stored LtNatIp,
            // so the two lines must stay in this order for the stored value to be shown.
            ctrlLoopbackIp.Text = UIntToIpString(ctrlForm.LtLoopbackIp);
            ctrlNatIp.Text = UIntToIpString(ctrlForm.LtNatIp);
        }

        private void ctrlOk_Click(object sender, System.EventArgs e)
        {
            // The checks run in order (backlog parse, backlog range, IP parse), and any failure
            // shows a message and returns before ctrlForm is touched, leaving the dialog open.
            int newvalue = 0;
            uint newip = 0;

            try
            {
                newvalue = Convert.ToInt32(ctrlBacklog.Text);
            }
            catch
            {
                MessageBox.Show("Backlog value is not valid.", "NDIS Monitor");
                return;
            }

            // Both bounds are inclusive: 16 and 256 are accepted, while 15 or 257 are rejected.
            if(newvalue < 16 || newvalue > 256)
            {
                MessageBox.Show("Backlog value must be comprised in the interval [ " +
                    16 + ", " + 256 + " ]", "NDIS Monitor");
                return;
            }

            try
            {
                newip = IpStringToUInt(ctrlLoopbackIp.Text);
            }
            catch
            {
                MessageBox.Show("Invalid loopback IP address !", "NDIS Monitor");
                return;
            }

            // All three values are assigned only after every check has passed, so ctrlForm never
            // gets a partial update.
            ctrlForm.PacketBacklog = newvalue;
            ctrlForm.UseLt = ctrlUseLt.Checked;
            ctrlForm.LtLoopbackIp = newip;
            
            Close();
        }

        private void ctrlCancel_Click(object sender, System.EventArgs e)
        {
            Close();
        }

        protected static uint IpStringToUInt(string s)
        {
            // Exactly four dot-separated parts are required, so "1.2.3" and "1.2.3.4.5" throw; an
            // empty part such as in "1..2.3" fails the conversion below.
            string[] octets = s.Split('.');
            if(octets == null || octets.Length != 4)
                throw new Exception("invalid ip address");

            uint retval = 0;
            int i = 0;
            foreach(string octet in octets)
            {
                uint castedoctet;

                try
                {
                    // Surrounding spaces are trimmed, and any conversion error, including one for
                    // a negative number, is rethrown as the same generic exception.
                    castedoctet = Convert.ToUInt32(octet.Trim());
                }
                catch
                {
                    throw new Exception("invalid ip address");
                }

                if(castedoctet > 255)
                    throw new Exception("invalid ip address");

                retval |= castedoctet << ((3 - i) * 8);

                i++;
            }

            return retval;
        }

        protected static string UIntToIpString(uint a)
        {
            string retval = "";

            retval += ((a & 0xFF000000) >> 24).ToString();
            retval += ".";
            retval += ((a & 0x00FF0000) >> 16).ToString();
            retval += ".";
            retval += ((a & 0x0000FF00) >> 8).ToString();
            retval += ".";
            retval += ((a & 0x000000FF) >> 0).ToString();

            return retval;
        }

        private void ctrlLoopbackIp_TextChanged(object sender, EventArgs e)
        {
            try
            {
                ctrlNatIp.Text = UIntToIpString(ctrlForm.GenerateLtNatIp(IpStringToUInt(
                    ctrlLoopbackIp.Text)));
            }
            catch
            {
                // Shown while the loopback text is not a complete valid address, or if
                // GenerateLtNatIp throws.
                ctrlNatIp.Text = "???";
            }
        }
    }
}
