using System;
using NdisMonitor;

namespace NmExampleExtension
{
    /// <summary>
    /// Summary for NmExampleExtension.
    /// </summary>
    [Extension("User Example")]
    public class NmExampleExtension : System.Windows.Forms.UserControl, INmExtension
    {
        private System.Windows.Forms.TextBox ctrlExample;
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

        public NmExampleExtension()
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
            // InitializeComponent never assigns components, so it stays null here and this check
            // avoids a NullReferenceException.
            if( disposing && components != null )
                components.Dispose();
            // The base call disposes the child controls, including ctrlExample, so no method here
            // should run after it.
            base.Dispose( disposing );
        }

        /// <summary>
        /// New packet arrived.  Logs the size of the packet data.  Returns true to keep
        /// receiving packets.
        /// </summary>
        public bool ProcessNextPacket(RawPacket rp,  NdisHookStubs.NEXT_PACKET np, int ord, DateTime tm)
        {
			// A null rp._data throws here before anything is logged.
			ctrlExample.AppendText( "New packet arrived: " + rp._data.Length.ToString() + " byte(s) long.\r\n");

			// Any start index past the end is clamped to the text length, so Int32.MaxValue puts
			// the caret after the newest line. The same step follows every append below.
			ctrlExample.SelectionStart = Int32.MaxValue;

            return true;
        }

		/// <summary>
		/// About to start showing packets.
		/// </summary>
		public void Showing(LogFn logFn, NdisHookStubs.NT_PROTOCOL_LIST protList, System.Windows.Forms.MenuItem popupMenu)
		{
			ctrlExample.AppendText( "- showing -\r\n" );

			ctrlExample.SelectionStart = Int32.MaxValue;
		}

		/// <summary>
		/// About to stop showing packets.
		/// </summary>
		public void Hiding()
		{
			ctrlExample.AppendText( "- hiding -\r\n" );

			ctrlExample.SelectionStart = Int32.MaxValue;
		}

		/// <summary>
		/// Clear all packets arrived.
		/// </summary>
		public void DeleteAllPackets()
		{
			ctrlExample.AppendText( "- delete all packets -\r\n" );

			ctrlExample.SelectionStart = Int32.MaxValue;
		}

		/// <summary>
		/// About to release this extension.
		/// </summary>
		public void Disposing()
		{
			ctrlExample.AppendText( "- disposing -\r\n" );

			ctrlExample.SelectionStart = Int32.MaxValue;
		}

		/// <summary>
		/// User sent a command to the extension.  Logs the command and returns false.
		/// </summary>
		public bool UserCommand(string s)
		{
			// A null command is joined as an empty string, so it logs as "".
			ctrlExample.AppendText( "- user command: \"" + s + "\".\r\n" );
			ctrlExample.SelectionStart = Int32.MaxValue;
			return false;
		}

        #region Component Designer generated code
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.ctrlExample = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // ctrlExample
            // 
            this.ctrlExample.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ctrlExample.Location = new System.Drawing.Point(0, 0);
            this.ctrlExample.Multiline = true;
            this.ctrlExample.Name = "ctrlExample";
            this.ctrlExample.ReadOnly = true;
            this.ctrlExample.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.ctrlExample.Size = new System.Drawing.Size(150, 150);
            this.ctrlExample.TabIndex = 0;
            this.ctrlExample.Text = "";
            // 
            // NmExampleExtension
            // 
            this.Controls.Add(this.ctrlExample);
            this.Name = "NmExampleExtension";
            this.ResumeLayout(false);

        }
        #endregion
    }
}
