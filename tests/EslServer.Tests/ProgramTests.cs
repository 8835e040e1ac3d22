/*
 * Calls the server's non-public static Program.Main by reflection, with command-line arguments,
 * and checks what it leaves in the shared Settings, in the event log and in the list of open
 * forms. Each test uses its own temporary folder. Dispose stops logging before deleting that
 * folder, because the log file may sit inside it.
 */
using Mivanix.EslControl;
using Mivanix.EslControl.Properties;
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using Xunit;

// Settings, the event log and the forms are shared state: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EslServer.Tests
{
    public class ProgramTests : IDisposable
    {
        // Program lower-cases the --config= argument, so the test files have lower-case names.
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "eslserver_program_" + Guid.NewGuid().ToString("n"))).FullName;

        /// <summary>
        /// Program is not public, so Main is looked up by name in MainForm's assembly. Invoke wraps
        /// any exception Main throws in a TargetInvocationException.
        /// </summary>
        private static void Main(params string[] args)
        {
            typeof(MainForm).Assembly.GetType("EslServer.Program")
                .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
        }

        public void Dispose()
        {
            DatabaseHelper.StopLogging();
            Directory.Delete(folder, true);
        }

        [Fact]
        public void BadConfigFileClearsConfigFile()
        {
            string bad = Path.Combine(folder, "bad.xml");
            File.WriteAllText(bad, "no config");

            // A file that is not XML leaves ConfigFile empty, and no exception reaches the test.
            Main("--console", "--config=" + bad);

            Assert.Equal("", Settings.Default.ConfigFile);
        }

        [Fact]
        public void ConfigBackupIsImported()
        {
            string config = Path.Combine(folder, "config.xml");
            new XDocument(new XElement("Config",
                new XElement("Setting", new XAttribute("Name", "TemplateFolder"), folder))).Save(config);

            // The Setting element named TemplateFolder is copied into Settings, and the path of
            // the config itself is kept as ConfigFile.
            Main("--console", "--config=" + config);

            Assert.Equal(config, Settings.Default.ConfigFile);
            Assert.Equal(folder, Settings.Default.TemplateFolder);
        }

        [Fact]
        public void ConsoleStartWritesRestartRecordAndOpensNoWindow()
        {
            // Logging left running by an earlier test is stopped before the log file is moved into
            // this folder.
            DatabaseHelper.StopLogging();
            DatabaseHelper.LogFile = Path.Combine(folder, "events.txt");
            Settings.Default.ConfigFile = "";

            Main("--console");
            // Logging is stopped before the file is read; the restart record is expected to be in
            // it by then.
            DatabaseHelper.StopLogging();

            Assert.Contains("\tSYSTEM\tApplicationRestarted\tApplication restarted (", File.ReadAllText(DatabaseHelper.LogFile));
            // With --console no form is left open and DesignerMode stays false.
            Assert.Empty(Application.OpenForms);
            Assert.False((bool)typeof(MainForm).Assembly.GetType("EslServer.Program").GetProperty("DesignerMode").GetValue(null));
        }
    }
}
