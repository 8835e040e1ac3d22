// Stand-in for the template editor and the template renderer (preview), which this code does
// not hold: one plain window that shows the template file's text.
using Mivanix.EslControl;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace EslServer
{
    /// <summary>
    /// Shows the template file of a template (stand-in for editor and preview)
    /// </summary>
    public class TemplateEditor : Form
    {
        /// <summary>
        /// TemplateEditor
        /// </summary>
        /// <param name="template">Template whose file is shown</param>
        /// <param name="mode">"Edit" or "Preview", shown in the title</param>
        public TemplateEditor(EslTemplate template, string mode)
        {
            string file = Path.Combine(Mivanix.EslControl.Properties.Settings.Default.TemplateFolder, template.FileName ?? "");
            Text = mode + ": " + file;
            ClientSize = new Size(480, 320);
            Controls.Add(new TextBox()
            {
                Dock = DockStyle.Fill,
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Both,
                Font = new Font(FontFamily.GenericMonospace, 9F),
                Text = File.Exists(file) ? File.ReadAllText(file) : "File not found: " + file
            });
        }
    }
}
