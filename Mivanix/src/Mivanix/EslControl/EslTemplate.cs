namespace Mivanix.EslControl
{
    /// <summary>
    /// One entry of the template list: the template file and the condition under which it is used.
    /// </summary>
    public class EslTemplate
    {
        /// <summary>
        /// File name of the template, relative to Settings.TemplateFolder.
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// Null or "%ID%" is the default template, "" or "%ID%=" the template for a label not found;
        /// any other text is a free condition.
        /// </summary>
        public string Condition { get; set; }
    }
}
