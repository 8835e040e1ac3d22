/*
 * Drives the server's main window in the same process. Each test writes a config XML listing the
 * templates t0.txt, t1.txt and so on, each with an optional condition, and starts an EslController
 * on it. It then shows a MainForm, presses buttons on its rows, and checks both the controller's
 * template list and the rows the form shows. Dispose closes the form, stops event logging and
 * deletes the temporary folder, so each test calls Open first.
 */
using Mivanix.EslControl;
using Mivanix.EslControl.Properties;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Xunit;

namespace EslServer.Tests
{
    public class MainFormTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own folder and no two
        /// tests share a config file.
        /// </summary>
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "eslserver_main_" + Guid.NewGuid().ToString("n"))).FullName;
        private readonly EslController controller = new EslController(false);
        private MainForm form;

        public void Dispose()
        {
            form.Dispose();
            DatabaseHelper.StopLogging();
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Opens the main window on a config with the templates t0.txt, t1.txt, ... and these conditions.
        /// </summary>
        private void Open(params string[] conditions)
        {
            // Settings.Default is shared by all tests, so ConfigFile is pointed at this folder
            // before Start, which is expected to read it.
            Settings.Default.ConfigFile = Path.Combine(folder, "config.xml");
            // XElement skips null content, so a null condition leaves out the Condition attribute.
            // For example, Open("%A%=1", null, "%B%=2") writes three Template elements, and only
            // the middle one has no Condition.
            new XDocument(new XElement("Config", conditions.Select((condition, i) => new XElement("Template",
                new XAttribute("File", "t" + i + ".txt"), condition == null ? null : new XAttribute("Condition", condition)))))
                .Save(Settings.Default.ConfigFile);
            controller.Start(false);
            form = new MainForm(controller);
            form.Show();
            // DoEvents handles the pending window messages so the rows are laid out before the
            // test reads them.
            Application.DoEvents();
        }

        private TemplateSelectRow[] Rows
        {
            // The rows are taken to be every child of the form's first control; the cast throws if
            // any other kind of control is there.
            get { return form.Controls[0].Controls.Cast<TemplateSelectRow>().ToArray(); }
        }

        private static bool Warned(TemplateSelectRow row)
        {
            // Orange on the condition box is read as the row's warning state.
            return row.Controls["comboBoxCondition"].BackColor == Color.Orange;
        }

        [Fact]
        public void RemoveDropsTemplateAndRowAndCloseWritesListBack()
        {
            Open("%A%=1", null, "%B%=2");

            ((Button)Rows[1].Controls["buttonRemove"]).PerformClick();
            Assert.Equal(new[] { "t0.txt", "t2.txt" }, controller.Templates.Select(t => t.FileName));
            Assert.Equal(2, Rows.Length);

            // Closing the form writes the template list back to the config file, which is read
            // back below.
            form.Close();
            XElement[] saved = XDocument.Load(Settings.Default.ConfigFile).Root.Elements("Template").ToArray();
            Assert.Equal(new[] { "t0.txt", "t2.txt" }, saved.Select(e => (string)e.Attribute("File")));
            // The template without a condition went with row 1, so the saved conditions line up
            // with t0 and t2.
            Assert.Equal(new[] { "%A%=1", "%B%=2" }, saved.Select(e => (string)e.Attribute("Condition")));
        }

        [Fact]
        public void MoveDownSwapsWithNextAndWarnsConditionalsAfterDefault()
        {
            Open("%A%=1", null, "%B%=2");
            // At first only t2 is warned: it has a condition and comes after t1, which has none.
            Assert.Equal(new[] { false, false, true }, Rows.Select(Warned));

            ((Button)Rows[0].Controls["buttonMoveDown"]).PerformClick();

            // Moving row 0 down swaps it with the template that has no condition, so both
            // conditional templates now follow it and both are warned.
            Assert.Equal(new[] { null, "%A%=1", "%B%=2" }, controller.Templates.Select(t => t.Condition));
            Assert.Equal(new[] { null, "%A%=1", "%B%=2" }, Rows.Select(r => r.Template.Condition));
            Assert.Equal(new[] { false, true, true }, Rows.Select(Warned));
        }
    }
}
