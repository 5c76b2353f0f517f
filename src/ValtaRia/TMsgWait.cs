/*
 * Shows a small topmost, centered wait window with one message line. The first SetMessage call
 * shows the form. Every call replaces the text and forces an immediate repaint, so updates appear
 * even while the calling thread stays busy.
 */
using System.ComponentModel;
using System.Windows.Forms;

namespace ValtaRia
{
    public class TMsgWait: Form
    {
        public TMsgWait()
        {
            InitializeComponent();
        }

        bool firstTime = true;
        public void SetMessage(string message)
        {
            if (firstTime)
            {
                firstTime = false;
                Show();
                Refresh();
            }
            mesgLabel.Text = message;
            mesgLabel.Refresh();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        Label mesgLabel;
        IContainer components;

        void InitializeComponent()
        {
            mesgLabel = new System.Windows.Forms.Label();
            this.SuspendLayout();

            mesgLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 17.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            mesgLabel.Location = new System.Drawing.Point(5, 46);
            mesgLabel.Name = "versionLabel";
            mesgLabel.Size = new System.Drawing.Size(620, 29);
            mesgLabel.TabIndex = 1;
            mesgLabel.Text = "Versi 25 Juli 2013";
            mesgLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;

            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(630, 122);
            this.ControlBox = false;
            this.Controls.Add(this.mesgLabel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SplashForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.TopMost = true;
            this.ResumeLayout(false);
        }
    }
}
