/*
 * Edits the controller's ordered template list. The constructor adds one row per template to a
 * top-down panel, passes each row whether the controller's enabled list holds its template, and
 * wires the row's edit, preview, remove and move-down events. Removing and moving change the
 * controller's Templates list and the panel's child order together, so row order mirrors list
 * order. Each change reruns the warning pass. Closing rebuilds the enabled list from the rows and
 * saves it.
 */
using Mivanix.EslControl;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace EslServer
{
    /// <summary>
    /// Main window: the template list of the controller, one TemplateSelectRow per template
    /// </summary>
    public class MainForm : Form
    {
        private EslController eslController;
        private FlowLayoutPanel panelTemplates;

        /// <summary>
        /// MainForm
        /// </summary>
        /// <param name="controller">Started controller holding the template list</param>
        public MainForm(EslController controller)
        {
            InitializeComponent();
            Text = "Mivanix Template Designer (" + VersionInfo.AssemblyVersion + ")";
            eslController = controller;

            foreach (EslTemplate template in eslController.Templates)
            {
                TemplateSelectRow row = new TemplateSelectRow(template, eslController.EnabledTemplates.Contains(template));
                row.EditTemplateRowEvent += t => new TemplateEditor(t, "Edit").Show(this);
                row.PreviewTemplateRowEvent += t => new TemplateEditor(t, "Preview").Show(this);
                row.RemoveTemplateRowEvent += RemoveTemplateRow;
                row.MoveTemplateRowDownEvent += MoveTemplateRowDown;
                panelTemplates.Controls.Add(row);
            }
            UpdateWarnings();
        }

        private void RemoveTemplateRow(EslTemplate template)
        {
            // First throws if no row holds the template; the constructor makes exactly one row per
            // template.
            TemplateSelectRow row = panelTemplates.Controls.OfType<TemplateSelectRow>().First(r => r.Template == template);
            eslController.Templates.Remove(template);
            panelTemplates.Controls.Remove(row);
            row.Dispose();
            UpdateWarnings();
        }

        private void MoveTemplateRowDown(TemplateSelectRow row)
        {
            int index = eslController.Templates.IndexOf(row.Template);
            // The last template has nothing below it, so the call does nothing.
            if (index >= eslController.Templates.Count - 1)
                return;

            // Swaps the template with the next one. For example, with list A,B,C and row B, index
            // is 1: the list becomes A,C,B and row B moves to child index 2.
            eslController.Templates[index] = eslController.Templates[index + 1];
            eslController.Templates[index + 1] = row.Template;
            panelTemplates.Controls.SetChildIndex(row, index + 1);
            UpdateWarnings();
        }

        /// <summary>
        /// A conditional template listed after a default one is never used: its row gets the warning.
        /// </summary>
        private void UpdateWarnings()
        {
            bool defaultAbove = false;
            foreach (TemplateSelectRow row in panelTemplates.Controls)
            {
                // A null condition or the "%ID%" condition counts as a default.
                bool isDefault = row.Template.Condition == null || row.Template.Condition == "%ID%";
                row.Warning = defaultAbove && !isDefault;
                // For example, with conditions X, null, Y: X gets no warning, the null sets
                // defaultAbove, and Y is warned.
                defaultAbove |= isDefault;
            }
        }

        /// <summary>
        /// Writes the list, with conditions and enabled states, back to the config file
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Cleared and refilled in panel order, so the enabled list follows the rows' order and
            // holds only rows whose Enabled is true.
            eslController.EnabledTemplates.Clear();
            foreach (TemplateSelectRow row in panelTemplates.Controls)
                if (row.Enabled)
                    eslController.EnabledTemplates.Add(row.Template);
            eslController.SaveTemplates();
            base.OnFormClosed(e);
        }

        #region Component Designer generated code
        private void InitializeComponent()
        {
            this.panelTemplates = new FlowLayoutPanel();
            this.SuspendLayout();
            // 
            // panelTemplates
            // 
            this.panelTemplates.AutoScroll = true;
            this.panelTemplates.Dock = DockStyle.Fill;
            this.panelTemplates.FlowDirection = FlowDirection.TopDown;
            this.panelTemplates.Name = "panelTemplates";
            this.panelTemplates.WrapContents = false;
            // 
            // MainForm
            // 
            this.ClientSize = new Size(340, 300);
            this.Controls.Add(this.panelTemplates);
            this.Name = "MainForm";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ResumeLayout(false);
        }
        #endregion
    }
}
