/*
 * Tests one TemplateSelectRow placed on a plain Form. The tests cover how the condition combo box
 * shows a template's condition, how text set in the box goes back into the template, and how a
 * missing template file turns editing off. The constructor points the shared TemplateFolder
 * setting at a new temporary folder that holds t.txt. Rows for t.txt find their file there, and
 * rows for any other name do not.
 */
using Mivanix.EslControl;
using Mivanix.EslControl.Properties;
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace EslServer.Tests
{
    public class TemplateSelectRowTests : IDisposable
    {
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "eslserver_rows_" + Guid.NewGuid().ToString("n"))).FullName;
        private readonly Form form = new Form();

        public TemplateSelectRowTests()
        {
            Settings.Default.TemplateFolder = folder;
            File.WriteAllText(Path.Combine(folder, "t.txt"), "template");
        }

        public void Dispose()
        {
            form.Dispose();
            Directory.Delete(folder, true);
        }

        private TemplateSelectRow ShowRow(string condition, string fileName = "t.txt")
        {
            TemplateSelectRow row = new TemplateSelectRow(new EslTemplate() { FileName = fileName, Condition = condition }, true);
            form.Controls.Add(row);
            form.Show();
            Application.DoEvents();
            return row;
        }

        private static T Part<T>(TemplateSelectRow row, string name) where T : Control
        {
            // Controls are looked up by their designer name. A name that is not found gives null,
            // and a control of another type makes the cast throw.
            return (T)row.Controls[name];
        }

        [Fact]
        public void ConditionIsShownAsDefaultNotFoundOrFreeText()
        {
            // The cases run as follows. Null, or a bare field such as %ID%, selects item 0,
            // "Default". An empty string, or a field followed by '=' and nothing else, selects
            // item 1, "Not found". Any other text is free text with no item selected (-1).
            foreach ((string condition, int index, string text) in new (string, int, string)[] {
                (null, 0, "Default"), ("%ID%", 0, "Default"), ("", 1, "Not found"), ("%ID%=", 1, "Not found"), ("%PRICE%<5", -1, "%PRICE%<5") })
            {
                TemplateSelectRow row = ShowRow(condition);
                ComboBox combo = Part<ComboBox>(row, "comboBoxCondition");
                Assert.Equal(index, combo.SelectedIndex);
                Assert.Equal(text, combo.Text);
                // The field selector button is visible only for free-text conditions.
                Assert.Equal(index == -1, Part<Button>(row, "buttonFieldSelector").Visible);
            }
        }

        [Fact]
        public void FreeTextTypedBecomesTheCondition()
        {
            TemplateSelectRow row = ShowRow("%A%=1");

            // Setting the combo box text is enough to change the template's condition; the test
            // raises no other event.
            Part<ComboBox>(row, "comboBoxCondition").Text = "%B%=2";

            Assert.Equal("%B%=2", row.Template.Condition);
        }

        [Fact]
        public void MissingTemplateFileTurnsEditingOff()
        {
            TemplateSelectRow missing = ShowRow(null, "none.txt");
            // A row whose file is not in TemplateFolder greys its checkbox and disables the edit
            // and preview buttons.
            Assert.Equal(Color.Gray, Part<CheckBox>(missing, "checkBoxEnabled").ForeColor);
            Assert.False(Part<Button>(missing, "buttonEdit").Enabled);
            Assert.False(Part<Button>(missing, "buttonPreview").Enabled);

            TemplateSelectRow row = ShowRow(null);
            Assert.True(Part<Button>(row, "buttonEdit").Enabled);
            File.Delete(Path.Combine(folder, "t.txt"));
            // EnableEditing(true) checks the file again, so after the delete the edit button stays
            // disabled even though editing was asked for.
            row.EnableEditing(true);
            Assert.False(Part<Button>(row, "buttonEdit").Enabled);
        }
    }
}
