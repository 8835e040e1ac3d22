using Mivanix.EslControl.Properties;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Xml.Linq;

namespace Mivanix.EslControl
{
    /// <summary>
    /// Starts the event log, the template list of the config file and the base stations.
    /// The config file is XML: a Config root holding Setting elements (Name attribute, value as
    /// text) and, in order, Template elements (File, Condition when set, Enabled).
    /// </summary>
    public class EslController
    {
        /// <summary>
        /// Raised when a fatal error stops Start.
        /// </summary>
        public static event EslNetworkController.EslLogMessageDelegate EslFatalExceptionEvent;

        /// <summary>
        /// Template list in order.
        /// </summary>
        public List<EslTemplate> Templates { get; } = new List<EslTemplate>();

        /// <summary>
        /// The templates of the list that are enabled.
        /// </summary>
        public HashSet<EslTemplate> EnabledTemplates { get; } = new HashSet<EslTemplate>();

        /// <summary>
        /// EslController
        /// </summary>
        /// <param name="logging">true turns on message, exception and user action logging</param>
        public EslController(bool logging)
        {
            if (logging)
                Config.LogMessages = Config.LogExceptions = Config.LogUserActions = true;
        }

        /// <summary>
        /// Opens the event log, loads the template list from Settings.ConfigFile and starts the
        /// base stations of EslNetworkController.BaseStations.
        /// </summary>
        /// <param name="startBaseStations">true starts the base stations</param>
        public void Start(bool startBaseStations)
        {
            try
            {
                DatabaseHelper.StartLogging();

                if (!string.IsNullOrEmpty(Settings.Default.ConfigFile))
                    ReadTemplates(XDocument.Load(Settings.Default.ConfigFile), Templates, EnabledTemplates);

                if (startBaseStations)
                    foreach (EslBaseStation station in EslNetworkController.BaseStations)
                        station.Start();
            }
            catch (Exception ex)
            {
                LogException("EslController, Start: " + ex.Message);
                EslFatalExceptionEvent?.Invoke(new EslLogEventArgs() { Message = ex.Message });
            }
        }

        /// <summary>
        /// Writes the template list, with conditions and enabled states, to Settings.ConfigFile.
        /// </summary>
        public void SaveTemplates()
        {
            if (!string.IsNullOrEmpty(Settings.Default.ConfigFile))
                WriteTemplates(Settings.Default.ConfigFile, Templates, EnabledTemplates);
        }

        /// <summary>
        /// Imports a config backup.
        /// </summary>
        /// <param name="fileName">Config backup</param>
        /// <param name="settings">true applies and saves the backup's settings</param>
        /// <param name="templates">true writes the backup's template list to Settings.ConfigFile</param>
        /// <param name="reload">set when an applied setting takes effect only after a restart</param>
        /// <returns>false if the file is missing or unreadable</returns>
        public static bool ImportBackup(string fileName, bool settings, bool templates, out bool reload)
        {
            reload = false;
            try
            {
                XDocument doc = XDocument.Load(fileName);
                List<EslTemplate> list = new List<EslTemplate>();
                HashSet<EslTemplate> enabled = new HashSet<EslTemplate>();
                ReadTemplates(doc, list, enabled);

                if (settings)
                {
                    foreach (XElement setting in doc.Root.Elements("Setting"))
                    {
                        string name = (string)setting.Attribute("Name");
                        reload |= name == nameof(Settings.ApplicationLanguage) && setting.Value != Settings.Default.ApplicationLanguage;
                        Settings.Default[name] = setting.Value;
                    }
                    // Mono saves a never-assigned string setting as empty, so each one is assigned first
                    foreach (SettingsProperty property in Settings.Default.Properties)
                        Settings.Default[property.Name] = Settings.Default[property.Name];
                    Settings.Default.Save();
                }

                if (templates && !string.IsNullOrEmpty(Settings.Default.ConfigFile))
                    WriteTemplates(Settings.Default.ConfigFile, list, enabled);
                return true;
            }
            catch (Exception ex)
            {
                LogException("EslController, ImportBackup: " + ex.Message);
                return false;
            }
        }

        private static void ReadTemplates(XDocument doc, List<EslTemplate> templates, HashSet<EslTemplate> enabled)
        {
            foreach (XElement element in doc.Root.Elements("Template"))
            {
                EslTemplate template = new EslTemplate()
                {
                    FileName = (string)element.Attribute("File"),
                    Condition = (string)element.Attribute("Condition")
                };
                templates.Add(template);
                if ((bool?)element.Attribute("Enabled") ?? true)
                    enabled.Add(template);
            }
        }

        private static void WriteTemplates(string fileName, List<EslTemplate> templates, HashSet<EslTemplate> enabled)
        {
            XDocument doc = File.Exists(fileName) ? XDocument.Load(fileName) : new XDocument(new XElement("Config"));
            doc.Root.Elements("Template").Remove();
            foreach (EslTemplate template in templates)
                doc.Root.Add(new XElement("Template",
                    new XAttribute("File", template.FileName ?? ""),
                    template.Condition != null ? new XAttribute("Condition", template.Condition) : null,
                    new XAttribute("Enabled", enabled.Contains(template))));
            doc.Save(fileName);
        }

        #region Logging
        /// <summary>
        /// Logs an action of a user when Config.LogUserActions is set.
        /// </summary>
        public static void LogUserAction(string user, string text)
        {
            EslNetworkController.WriteLnIf(Config.LogUserActions, user + ": " + text);
        }

        public static void LogException(string message)
        {
            EslNetworkController.LogException(message);
        }

        public static void LogMessage(string message)
        {
            EslNetworkController.LogMessage(message);
        }
        #endregion
    }
}
