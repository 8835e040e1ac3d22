/*
 * Dialog that edits one condition string. The caller passes the title and the current text, shows
 * the dialog, and reads Condition after it closes. Enter and Escape act as OK and Cancel through
 * AcceptButton and CancelButton.
 */
using System.Drawing;
using System.Windows.Forms;

namespace EslServer
{
    /// <summary>
    /// Dialog to enter the condition of a template
    /// </summary>
    public class ConditionBuildBox : Form
    {
        private TextBox textBoxCondition;
        private Button buttonOk;
        private Button buttonCancel;

        /// <summary>
        /// ConditionBuildBox
        /// </summary>
        /// <param name="title">Window title</param>
        /// <param name="condition">Condition to edit</param>
        public ConditionBuildBox(string title, string condition)
        {
            InitializeComponent();
            Text = title;
            textBoxCondition.Text = condition;
        }

        /// <summary>
        /// Condition as entered
        /// </summary>
        public string Condition
        {
            // Read live from the text box, so it holds what was typed even after Cancel; the
            // dialog result tells the two apart.
            get => textBoxCondition.Text;
        }

        #region Component Designer generated code
        private void InitializeComponent()
        {
            this.textBoxCondition = new TextBox();
            this.buttonOk = new Button();
            this.buttonCancel = new Button();
            this.SuspendLayout();
            // 
            // textBoxCondition
            // 
            this.textBoxCondition.Location = new Point(12, 12);
            this.textBoxCondition.Name = "textBoxCondition";
            this.textBoxCondition.Size = new Size(360, 20);
            this.textBoxCondition.TabIndex = 0;
            // 
            // buttonOk
            // 
            this.buttonOk.DialogResult = DialogResult.OK;
            this.buttonOk.Location = new Point(216, 44);
            this.buttonOk.Name = "buttonOk";
            this.buttonOk.Size = new Size(75, 23);
            this.buttonOk.TabIndex = 1;
            this.buttonOk.Text = "OK";
            // 
            // buttonCancel
            // 
            this.buttonCancel.DialogResult = DialogResult.Cancel;
            this.buttonCancel.Location = new Point(297, 44);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new Size(75, 23);
            this.buttonCancel.TabIndex = 2;
            this.buttonCancel.Text = "Cancel";
            // 
            // ConditionBuildBox
            // 
            this.AcceptButton = this.buttonOk;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new Size(384, 79);
            this.Controls.Add(this.textBoxCondition);
            this.Controls.Add(this.buttonOk);
            this.Controls.Add(this.buttonCancel);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ConditionBuildBox";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }
}
