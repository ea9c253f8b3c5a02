/*
 * A wizard page that turns a byte pattern into filter source text that scans packet data for it.
 * The pattern is either literal characters or, when the checkbox is ticked, pairs of hex digits.
 * Generate writes a for loop over every start offset at which the whole pattern still fits. Inside
 * the loop, one if statement compares each pattern byte with a chained &&. When the pattern is
 * found, the snippet calls impl; after the loop it returns false. The result replaces the target
 * box's selection.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

using static NdisMonitor.FilterWizard;

namespace NdisMonitor
{
    /// <summary>
    /// Summary description for FilterWizCtrl04.
    /// </summary>
    public class FilterWizCtrl04 : System.Windows.Forms.UserControl, IWizCtrl
    {
        private System.Windows.Forms.TextBox ctrlSeq;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.CheckBox ctrlIsHex;

        private SWizCtrl _info;

        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

        public FilterWizCtrl04()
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
            this.ctrlSeq = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.ctrlIsHex = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();
            // 
            // ctrlSeq
            // 
            this.ctrlSeq.Location = new System.Drawing.Point(64, 56);
            this.ctrlSeq.Name = "ctrlSeq";
            this.ctrlSeq.Size = new System.Drawing.Size(208, 20);
            this.ctrlSeq.TabIndex = 2;
            this.ctrlSeq.Text = "";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(64, 40);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(199, 16);
            this.label1.TabIndex = 3;
            this.label1.Text = "Pattern (either a string or an HEX seq):";
            // 
            // ctrlIsHex
            // 
            this.ctrlIsHex.Location = new System.Drawing.Point(184, 112);
            this.ctrlIsHex.Name = "ctrlIsHex";
            this.ctrlIsHex.Size = new System.Drawing.Size(168, 48);
            this.ctrlIsHex.TabIndex = 4;
            this.ctrlIsHex.Text = "String is an HEX sequence (i.e. \"CCDDEEFF00 ...\")";
            // 
            // FilterWizCtrl04
            // 
            this.Controls.Add(this.ctrlIsHex);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.ctrlSeq);
            this.Name = "FilterWizCtrl04";
            this.Size = new System.Drawing.Size(360, 168);
            this.ResumeLayout(false);

        }
        #endregion

        #region IWizCtrl Members

        void IWizCtrl.Init( FilterWizard.SWizCtrl info )
        {
            _info = info;
        }

        void IWizCtrl.Generate( System.Windows.Forms.TextBox tb )
        {
            // Empty patterns are rejected. In hex mode an odd digit count is also rejected,
            // because each byte needs two digits.
            if ( ctrlSeq.Text.Length == 0 || ( ctrlIsHex.Checked && ctrlSeq.Text.Length % 2 != 0 ) )
                return;

            String s = "";
            // The pattern length in bytes, n, is the character count for strings and half of it
            // for hex. The loop runs while i < Length-(n-1), so that i+n-1 stays inside the data.
            // For example, hex "CCDD" gives n=2 and "Length-1", and the string "abc" gives
            // "Length-2".
            s += "for( int i=0; i<rp._data.Length-" + (ctrlSeq.Text.Length/(ctrlIsHex.Checked?2:1)-1) + "; i++ )\r\n";
            s += "  if ( ";
            if ( ctrlIsHex.Checked == false )
            {
            for ( int j=0, i=0; i<ctrlSeq.Text.Length; i++ )
            {
                char ch = ctrlSeq.Text[i];
                // The separator comes before every comparison except the first; j is the byte
                // offset within the pattern.
                if ( j != 0 )
                    s += " && ";
                // A quote or backslash gets a leading backslash so the generated char literal
                // stays valid. For example, a quote becomes '\''.
                s += "rp._data[i+" + j + "] == '" + ( ch == '\'' || ch == '\\' ? "\\" : "" ) + ch + "'";
                j++;
            }
            }
            else
            {
            for ( int i=0; i<ctrlSeq.Text.Length; i+=2 )
            {
                // Two digits are taken at a time, upper-cased and given a 0x prefix. For example,
                // "cc" becomes 0xCC.
                String ch = "0x" + ctrlSeq.Text.Substring(i,2).ToUpper();
                if ( i != 0 )
                    s += " && ";
                // The offset is i/2 because each byte uses two characters; the third byte, at i=4,
                // compares rp._data[i+2].
                s += "rp._data[i+" + (i/2) + "] == " + ch;
            }
            }
            s += " )\r\n";
            s += "    return impl( rp, np, ord, tm );\r\n";
            s += "return false;\r\n";

            // The generated loop replaces the target box's selection, and the box is marked as
            // changed.
            tb.SelectedText = s;
            tb.Modified = true;
        }

        #endregion
    }
}
