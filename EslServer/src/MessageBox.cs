using System.Windows.Forms;

namespace EslServer
{
    /// <summary>
    /// Message box with an OK button, marked as error on request
    /// </summary>
    public static class MessageBox
    {
        /// <summary>
        /// Show message box
        /// </summary>
        /// <param name="text">Message</param>
        /// <param name="caption">Caption</param>
        /// <param name="error">true shows the error icon</param>
        public static void Show(string text, string caption, bool error = false)
        {
            System.Windows.Forms.MessageBox.Show(text, caption, MessageBoxButtons.OK,
                error ? MessageBoxIcon.Error : MessageBoxIcon.None);
        }
    }
}
