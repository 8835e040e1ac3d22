/*
 * Shows a fixed-size, topmost, centred window with one bold title and no control box. It paints
 * itself as it becomes visible, so it appears even before a message loop runs.
 */
using System.Drawing;
using System.Windows.Forms;

namespace EslServer
{
    /// <summary>
    /// Splash screen shown while the application starts
    /// </summary>
    public class SplashScreen : Form
    {
        private Label labelTitle;

        /// <summary>
        /// SplashScreen
        /// </summary>
        /// <param name="title">Title shown</param>
        public SplashScreen(string title)
        {
            InitializeComponent();
            labelTitle.Text = title;
        }

        /// <summary>
        /// Paints the splash at once; the caller runs no message loop while it shows
        /// </summary>
        protected override void SetVisibleCore(bool value)
        {
            base.SetVisibleCore(value);
            // DoEvents handles the pending paint messages once the window is visible; hiding needs
            // no paint, so it is skipped.
            if (value)
                Application.DoEvents();
        }

        #region Component Designer generated code
        private void InitializeComponent()
        {
            this.labelTitle = new Label();
            this.SuspendLayout();
            // 
            // labelTitle
            // 
            this.labelTitle.Font = new Font(FontFamily.GenericSansSerif, 16F, FontStyle.Bold);
            this.labelTitle.Location = new Point(12, 55);
            this.labelTitle.Name = "labelTitle";
            this.labelTitle.Size = new Size(376, 40);
            this.labelTitle.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // SplashScreen
            // 
            this.BackColor = Color.White;
            this.ClientSize = new Size(400, 150);
            this.Controls.Add(this.labelTitle);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.ControlBox = false;
            this.Name = "SplashScreen";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.TopMost = true;
            this.ResumeLayout(false);
        }
        #endregion
    }
}
