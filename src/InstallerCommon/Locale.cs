using System.Globalization;
using System.Resources;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace InstallerCommon
{
    /// <summary>
    /// The window's texts in one culture, named the way the window hands it on ("pt-br").
    /// </summary>
    public class Locale
    {
        private static readonly ResourceManager Strings = new ResourceManager("InstallerCommon.Locale", typeof(Locale).Assembly);

        private readonly CultureInfo culture;

        public string Name { get; }

        public Locale(string name)
        {
            Name = name;
            culture = new CultureInfo(name);
        }

        /// <summary>
        /// Returns the culture's string, falling back to the neutral strings, or null for an
        /// unknown key.
        /// </summary>
        public string GetString(string key)
        {
            return Strings.GetString(key, culture);
        }

        /// <summary>
        /// Gives each named element under the grid that has a string its text.
        /// </summary>
        public void InitializeGridTreeForLocale(Grid grid)
        {
            Localize(grid);
        }

        private void Localize(DependencyObject element)
        {
            // Run and Hyperlink are content elements, not framework elements, but carry names too.
            string name = (element as FrameworkElement)?.Name ?? (element as FrameworkContentElement)?.Name;
            string text = string.IsNullOrEmpty(name) ? null : GetString(name);
            if (text != null)
            {
                if (element is TextBlock textBlock) textBlock.Text = text;
                else if (element is Run run) run.Text = text;
                else if (element is ContentControl contentControl) contentControl.Content = text;
            }

            foreach (object child in LogicalTreeHelper.GetChildren(element))
            {
                if (child is DependencyObject childElement) Localize(childElement);
            }
        }
    }
}
