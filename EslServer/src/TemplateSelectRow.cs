/*
 * Shows one row of a template list: a check box named after the template file, a condition combo
 * box, and buttons to open the condition editor, preview, edit, move down and remove. Edit,
 * preview and remove pass the bound EslTemplate to subscribers of the matching events, and move
 * down passes the row itself, so the owning list does the actual work. The condition lives in
 * Template.Condition: null stands for Default, an empty string for Not found, and any other text
 * for a custom condition typed in or built with ConditionBuildBox. UpdateConditionControls syncs
 * the combo box from that condition.
 */
using Mivanix.EslControl;
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace EslServer
{
    /// <summary>
    /// TemplateRow
    /// </summary>
    public class TemplateSelectRow : UserControl
    {
        #region Delegates
        /// <summary>
        /// TemplateRow edit delegate
        /// </summary>
        /// <param name="Template">Template</param>
        public delegate void EditTemplateRowDelegate(EslTemplate Template);
        /// <summary>
        /// EditTemplateRowEvent
        /// </summary>
        public event EditTemplateRowDelegate EditTemplateRowEvent;

        /// <summary>
        /// TemplateRow preview
        /// </summary>
        /// <param name="Template">Template</param>
        public delegate void PreviewTemplateRowDelegate(EslTemplate Template);
        /// <summary>
        /// PreviewTemplateRowEvent
        /// </summary>
        public event PreviewTemplateRowDelegate PreviewTemplateRowEvent;
        /// <summary>
        /// TemplateRow remove delegate
        /// </summary>
        /// <param name="Template">Template</param>
        public delegate void RemoveTemplateRowDelegate(EslTemplate Template);
        /// <summary>
        /// RemoveTemplateRowEvent
        /// </summary>
        public event RemoveTemplateRowDelegate RemoveTemplateRowEvent;
        /// <summary>
        /// TemplateRow move down delegate
        /// </summary>
        /// <param name="TemplatedRow">TemplatedRow</param>
        public delegate void MoveTemplateRowDownDelegate(TemplateSelectRow TemplatedRow);
        /// <summary>
        /// MoveTemplateRowDownEvent
        /// </summary>
        public event MoveTemplateRowDownDelegate MoveTemplateRowDownEvent;
        #endregion


        #region Private Variables
        /// <summary>
        /// EslTemplate
        /// </summary>
        public EslTemplate Template = null;

        /// <summary>
        /// Owns the tooltip created in InitializeComponent and is disposed in Dispose.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private ToolTip toolTip1;
        private Button buttonEdit;
        private Button buttonRemove;
        private Button buttonMoveDown;
        private CheckBox checkBoxEnabled;
        /// <summary>
        /// Items 0, 1 and 2 are Default, Not found and &lt;Conditional&gt;; index -1 with free text
        /// shows a custom condition.
        /// </summary>
        private ComboBox comboBoxCondition;
        private Button buttonPreview;
        private Button buttonFieldSelector;
        #endregion

        #region Constructor
        /// <summary>
        /// No constructor in designer
        /// </summary>
        private TemplateSelectRow()
        {
        }

        /// <summary>
        /// TemplateSelectRow
        /// </summary>
        public TemplateSelectRow(EslTemplate Template, bool Enabled)
        {
            // InitializeComponent has to run first, because Init writes into the controls it
            // creates.
            InitializeComponent();
            Init(Template, Enabled);
        }

        private void Init(EslTemplate template, bool Enabled)
        {
            // A null template is replaced by an empty one, so the rest of the class reads Template
            // without null checks.
            if (template == null) template = new EslTemplate();
            this.Template = template;

            // This sets the row's own Enabled property, which stores the flag in
            // checkBoxEnabled.Checked instead of enabling the control; when the value changes,
            // CheckedChanged runs UpdateConditionControls.
            this.Enabled = Enabled;

            try
            {
                // A template without a file name keeps an empty label and skips the existence
                // check.
                if (!string.IsNullOrEmpty(template.FileName))
                {
                    checkBoxEnabled.Text = Path.GetFileNameWithoutExtension(template.FileName);
                    toolTip1.SetToolTip(checkBoxEnabled, Path.GetFileNameWithoutExtension(template.FileName));

                    // check, if template exists. Graphics on template row indicates, if template is available or not
                    // Fore color is default color by default and gray if template file does not exist
                    if (!File.Exists(Path.Combine(Mivanix.EslControl.Properties.Settings.Default.TemplateFolder, template.FileName)))
                    {
                        // A missing file greys the label and disables Edit and Preview; Remove and
                        // Move down stay usable.
                        checkBoxEnabled.ForeColor = Color.Gray;
                        buttonEdit.Enabled = false;
                        buttonPreview.Enabled = false;
                        comboBoxCondition.Enabled = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Path.Combine or File.Exists can throw, for example on invalid characters in the
                // folder setting; the user is told the template folder does not exist, and the
                // message is logged.
                MessageBox.Show(string.Format(Mivanix.EslControl.Languages.Strings.LabelTemplateFolderNotExist,
                    Mivanix.EslControl.Properties.Settings.Default.TemplateFolder),
                    Mivanix.EslControl.Languages.Strings.MessageError);
                Mivanix.EslControl.EslController.LogException(ex.Message);
            }

            UpdateConditionControls();
        }
        #endregion

        #region Public Functions
        /// <summary>
        /// Enable/disable editing (while simulation is running)
        /// </summary>
        /// <param name="enable">boolean</param>
        public void EnableEditing(bool enable)
        {
            try
            {
                // A missing file overrides the request: Edit is switched off and its tooltip is
                // left as it was. If the check throws, for example on a null file name, the
                // message is logged and the request is applied normally.
                if (!File.Exists(Path.Combine(Mivanix.EslControl.Properties.Settings.Default.TemplateFolder, Template.FileName)))
                {
                    // force editing off if template file gone
                    buttonEdit.Enabled = false;
                    return;
                }
            }
            catch (Exception ex)
            {
                Mivanix.EslControl.EslController.LogMessage("TemplateSelectRow, EnableEditing: " + ex.Message);
            }

            // A disabled Edit button gets an empty tooltip.
            toolTip1.SetToolTip(buttonEdit, enable ? "Edit" : "");
            buttonEdit.Enabled = enable;
        }
        #endregion Public Functions


        #region Events
        private void buttonEdit_Click(object sender, EventArgs e)
        {
            // The event is null when nobody has subscribed, and the click then does nothing.
            if (EditTemplateRowEvent != null)
            {
                EditTemplateRowEvent(Template);
            }
        }

        private void buttonRemove_Click(object sender, EventArgs e)
        {
            if (RemoveTemplateRowEvent != null)
            {
                RemoveTemplateRowEvent(Template);
            }
        }

        private void buttonDown_Click(object sender, EventArgs e)
        {
            if (MoveTemplateRowDownEvent != null)
            {
                // The row passes itself rather than its template so that the owner can move the
                // control.
                MoveTemplateRowDownEvent(this);
            }
        }

        private void OpenConditionEditor()
        {
            // Index 2 is the <Conditional> placeholder, so its text is not handed on; a custom
            // condition shown with index -1 is passed, and the editor starts from it.
            ConditionBuildBox f = new ConditionBuildBox("Condition editor",
                comboBoxCondition.SelectedIndex != 2 ? comboBoxCondition.Text : "");
            try
            {
                // Only OK writes the edited condition back; any other result leaves
                // Template.Condition unchanged.
                if (f.ShowDialog() == DialogResult.OK)
                {
                    Template.Condition = f.Condition;
                }
                f.Dispose();
            }
            catch (Exception ex)
            {
                Mivanix.EslControl.EslController.LogMessage(ex.Message ?? "");
            }

            // Runs whatever the dialog returned, so cancelling after choosing <Conditional> puts
            // the combo box back to the unchanged condition.
            UpdateConditionControls();
        }

        private void buttonPreview_Click(object sender, EventArgs e)
        {
            if (PreviewTemplateRowEvent != null)
            {
                PreviewTemplateRowEvent(Template);
            }
        }

        private void UpdateConditionControls()
        {
            // Setting SelectedIndex and Text below raises these events; with the handlers
            // attached, index changes would rewrite Template.Condition or reopen the editor.
            comboBoxCondition.SelectedIndexChanged -= comboBoxCondition_SelectedIndexChanged;
            comboBoxCondition.TextChanged -= comboBoxCondition_TextChanged;

            // Enabled is the check box state, so unchecking a row disables its condition box and
            // its Move down button.
            comboBoxCondition.Enabled = Enabled;
            buttonMoveDown.Enabled = Enabled;

            // "%ID%" counts as Default and "%ID%=" as Not found, next to null and the empty
            // string; "%ID%=5" would be shown as a custom condition.
            if (Template.Condition == null || Template.Condition.Equals("%ID%"))
            {
                comboBoxCondition.SelectedIndex = 0;
                buttonFieldSelector.Visible = false;
            }
            else if (Template.Condition == "" || Template.Condition.Equals("%ID%="))
            {
                comboBoxCondition.SelectedIndex = 1;
                buttonFieldSelector.Visible = false;
            }
            else
            {
                // Index -1 clears the selection so the box can hold free text, which TextChanged
                // then treats as the condition.
                comboBoxCondition.SelectedIndex = -1;
                comboBoxCondition.Text = Template.Condition;
                
                if (IsHandleCreated)
                {
                    // The queued assignment sets the text again once the current message is done;
                    // by then the handlers are attached again, so TextChanged writes the same text
                    // back into Template.Condition. Before the window handle exists, BeginInvoke
                    // cannot be used, so the text is set directly.
                    this.BeginInvoke((Action)(() => comboBoxCondition.Text = Template.Condition));
                }
                else
                {
                    comboBoxCondition.Text = Template.Condition;
                }

                buttonFieldSelector.Visible = true;
            }

            comboBoxCondition.SelectedIndexChanged += comboBoxCondition_SelectedIndexChanged;
            comboBoxCondition.TextChanged += comboBoxCondition_TextChanged;
        }

        private void comboBoxCondition_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Index -1, a custom condition being shown, matches no case and changes nothing here.
            switch (comboBoxCondition.SelectedIndex)
            {
                // if default then set condidion to null
                case 0:
                    Template.Condition = null;
                    UpdateConditionControls();
                    break;
                // if empty string, then no label found; display empty template
                case 1:
                    Template.Condition = "";
                    UpdateConditionControls();
                    break;
                // if custom condition selected show condition editor
                case 2:
                    OpenConditionEditor();
                    break;
            }
        }

        private void checkBoxEnabled_CheckedChanged(object sender, EventArgs e)
        {
            UpdateConditionControls();
        }

        private void buttonFieldSelector_Click(object sender, EventArgs e)
        {
            OpenConditionEditor();
        }

        /// <summary>
        /// if text is changed (manually) then change condition accordingly
        /// </summary>
        /// <param name="sender">object</param>
        /// <param name="e">EventArgs</param>
        private void comboBoxCondition_TextChanged(object sender, EventArgs e)
        {
            // Typing only changes the condition while a custom condition is shown, not while
            // Default or Not found is selected.
            if (comboBoxCondition.SelectedIndex == -1)
            {
                Template.Condition = comboBoxCondition.Text;
            }
        }

        /// <summary>
        /// Marking the wheel event handled stops scrolling over the row from changing its
        /// condition.
        /// </summary>
        private void comboBoxCondition_MouseWheel(object sender, MouseEventArgs e)
        {
            ((HandledMouseEventArgs)e).Handled = true;
        }

        /// <summary>
        /// Never returns null: a missing template or file name gives an empty string.
        /// </summary>
        public string Filename
        {
            get
            {
                if (Template == null || Template.FileName == null)
                    return "";
                else
                    return Template.FileName;
            }
        }

        /// <summary>
        /// Write-only: true marks the condition box orange with a hint that the condition can never
        /// match at this position, and false restores the normal look.
        /// </summary>
        public bool Warning
        {
            set
            {
                if (value)
                {
                    comboBoxCondition.BackColor = Color.Orange;
                    toolTip1.SetToolTip(comboBoxCondition, "Condition always false. Conditional templates must be listed first!");
                }
                else
                {
                    comboBoxCondition.BackColor = SystemColors.Window;
                    toolTip1.SetToolTip(comboBoxCondition, "Condition");
                }
            }
        }

        /// <summary>
        /// Hides Control.Enabled: the row's enabled state is the check box, and the control itself
        /// stays enabled.
        /// </summary>
        public bool Enabled
        {
            set => checkBoxEnabled.Checked = value;

            get => checkBoxEnabled.Checked;
        }

        #endregion Events

        #region Component Designer generated code
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // Only managed resources held in components are disposed here, and only when disposing
            // is true.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Lays out the row at 313 by 22 pixels; the combo box items are added in the order
        /// Default, Not found, &lt;Conditional&gt;, which the index checks elsewhere rely on.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TemplateSelectRow));
            this.toolTip1 = new ToolTip(this.components);
            this.buttonMoveDown = new Button();
            this.buttonFieldSelector = new Button();
            this.buttonEdit = new Button();
            this.buttonRemove = new Button();
            this.comboBoxCondition = new ComboBox();
            this.buttonPreview = new Button();
            this.checkBoxEnabled = new CheckBox();
            this.SuspendLayout();
            // 
            // buttonMoveDown
            // 
            this.buttonMoveDown.BackgroundImageLayout = ImageLayout.None;
            this.buttonMoveDown.FlatAppearance.BorderColor = Color.DimGray;
            this.buttonMoveDown.FlatAppearance.CheckedBackColor = Color.LightGray;
            this.buttonMoveDown.FlatAppearance.MouseDownBackColor = SystemColors.ControlLight;
            this.buttonMoveDown.FlatAppearance.MouseOverBackColor = SystemColors.Control;
            this.buttonMoveDown.FlatStyle = FlatStyle.Flat;
            this.buttonMoveDown.Image = ((Image)(resources.GetObject("buttonMoveDown.Image")));
            this.buttonMoveDown.Location = new Point(215, 0);
            this.buttonMoveDown.Name = "buttonMoveDown";
            this.buttonMoveDown.Size = new Size(23, 23);
            this.buttonMoveDown.TabIndex = 3;
            this.toolTip1.SetToolTip(this.buttonMoveDown, "Move down");
            this.buttonMoveDown.UseVisualStyleBackColor = true;
            this.buttonMoveDown.Click += new EventHandler(this.buttonDown_Click);
            // 
            // buttonFieldSelector
            // 
            this.buttonFieldSelector.BackgroundImageLayout = ImageLayout.None;
            this.buttonFieldSelector.FlatAppearance.BorderColor = Color.DimGray;
            this.buttonFieldSelector.FlatAppearance.CheckedBackColor = Color.LightGray;
            this.buttonFieldSelector.FlatAppearance.MouseDownBackColor = SystemColors.ControlLight;
            this.buttonFieldSelector.FlatAppearance.MouseOverBackColor = SystemColors.Control;
            this.buttonFieldSelector.FlatStyle = FlatStyle.Flat;
            this.buttonFieldSelector.Image = ((Image)(resources.GetObject("buttonFieldSelector.Image")));
            this.buttonFieldSelector.Location = new Point(184, 1);
            this.buttonFieldSelector.Name = "buttonFieldSelector";
            this.buttonFieldSelector.Size = new Size(23, 21);
            this.buttonFieldSelector.TabIndex = 2;
            this.toolTip1.SetToolTip(this.buttonFieldSelector, "Open condition editor");
            this.buttonFieldSelector.UseVisualStyleBackColor = true;
            this.buttonFieldSelector.Click += new EventHandler(this.buttonFieldSelector_Click);
            // 
            // buttonEdit
            // 
            this.buttonEdit.FlatAppearance.BorderColor = Color.DimGray;
            this.buttonEdit.FlatAppearance.CheckedBackColor = Color.LightGray;
            this.buttonEdit.FlatAppearance.MouseDownBackColor = SystemColors.ControlLight;
            this.buttonEdit.FlatAppearance.MouseOverBackColor = SystemColors.Control;
            this.buttonEdit.FlatStyle = FlatStyle.Flat;
            this.buttonEdit.Image = ((Image)(resources.GetObject("buttonEdit.Image")));
            this.buttonEdit.Location = new Point(263, 0);
            this.buttonEdit.Name = "buttonEdit";
            this.buttonEdit.Size = new Size(23, 23);
            this.buttonEdit.TabIndex = 5;
            this.toolTip1.SetToolTip(this.buttonEdit, "Edit");
            this.buttonEdit.UseVisualStyleBackColor = true;
            this.buttonEdit.Click += new EventHandler(this.buttonEdit_Click);
            // 
            // buttonRemove
            // 
            this.buttonRemove.FlatAppearance.BorderColor = Color.DimGray;
            this.buttonRemove.FlatAppearance.CheckedBackColor = Color.LightGray;
            this.buttonRemove.FlatAppearance.MouseDownBackColor = SystemColors.ControlLight;
            this.buttonRemove.FlatAppearance.MouseOverBackColor = SystemColors.Control;
            this.buttonRemove.FlatStyle = FlatStyle.Flat;
            this.buttonRemove.Image = ((Image)(resources.GetObject("buttonRemove.Image")));
            this.buttonRemove.Location = new Point(287, 0);
            this.buttonRemove.Name = "buttonRemove";
            this.buttonRemove.Size = new Size(23, 23);
            this.buttonRemove.TabIndex = 6;
            this.toolTip1.SetToolTip(this.buttonRemove, "Delete");
            this.buttonRemove.UseVisualStyleBackColor = true;
            this.buttonRemove.Click += new EventHandler(this.buttonRemove_Click);
            // 
            // comboBoxCondition
            // 
            this.comboBoxCondition.FormattingEnabled = true;
            this.comboBoxCondition.Items.AddRange(new object[] {
            "Default",
            "Not found",
            "<Conditional>"});
            this.comboBoxCondition.Location = new Point(94, 1);
            this.comboBoxCondition.Name = "comboBoxCondition";
            this.comboBoxCondition.Size = new Size(88, 21);
            this.comboBoxCondition.TabIndex = 1;
            this.toolTip1.SetToolTip(this.comboBoxCondition, "Condition");
            this.comboBoxCondition.SelectedIndexChanged += new EventHandler(this.comboBoxCondition_SelectedIndexChanged);
            this.comboBoxCondition.TextChanged += new EventHandler(this.comboBoxCondition_TextChanged);
            this.comboBoxCondition.MouseWheel += new MouseEventHandler(this.comboBoxCondition_MouseWheel);
            // 
            // buttonPreview
            // 
            this.buttonPreview.FlatAppearance.BorderColor = Color.DimGray;
            this.buttonPreview.FlatAppearance.CheckedBackColor = Color.LightGray;
            this.buttonPreview.FlatAppearance.MouseDownBackColor = SystemColors.ControlLight;
            this.buttonPreview.FlatAppearance.MouseOverBackColor = SystemColors.Control;
            this.buttonPreview.FlatStyle = FlatStyle.Flat;
            this.buttonPreview.Image = ((Image)(resources.GetObject("buttonPreview.Image")));
            this.buttonPreview.Location = new Point(239, 0);
            this.buttonPreview.Name = "buttonPreview";
            this.buttonPreview.Size = new Size(23, 23);
            this.buttonPreview.TabIndex = 4;
            this.toolTip1.SetToolTip(this.buttonPreview, "Preview");
            this.buttonPreview.UseVisualStyleBackColor = true;
            this.buttonPreview.Click += new EventHandler(this.buttonPreview_Click);
            // 
            // checkBoxEnabled
            // 
            this.checkBoxEnabled.AutoSize = true;
            this.checkBoxEnabled.Location = new Point(2, 4);
            this.checkBoxEnabled.Name = "checkBoxEnabled";
            this.checkBoxEnabled.Size = new Size(15, 14);
            this.checkBoxEnabled.TabIndex = 0;
            this.checkBoxEnabled.UseVisualStyleBackColor = true;
            this.checkBoxEnabled.CheckedChanged += new EventHandler(this.checkBoxEnabled_CheckedChanged);
            // 
            // TemplateSelectRow
            // 
            this.BackColor = Color.White;
            this.Controls.Add(this.buttonFieldSelector);
            this.Controls.Add(this.buttonPreview);
            this.Controls.Add(this.comboBoxCondition);
            this.Controls.Add(this.buttonMoveDown);
            this.Controls.Add(this.buttonRemove);
            this.Controls.Add(this.buttonEdit);
            this.Controls.Add(this.checkBoxEnabled);
            this.Name = "TemplateSelectRow";
            this.Size = new Size(313, 22);
            this.toolTip1.SetToolTip(this, "Enable / disable template");
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }
}
