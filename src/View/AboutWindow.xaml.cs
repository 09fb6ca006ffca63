using System;
using System.IO;
using System.Reflection;
using System.Windows;
using Zennorio.WPF.Utils;
using PortableLumberGrader.Model;

namespace PortableLumberGrader.View
{
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            this.InitializeComponent();
        }

        public string CopyrightText
        {
            get => string.Format(WpfUtils.NumberCulture,
                Translations.Get("AboutWindow", "copyrightLabel"), DateTime.Now.Year);
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                DialogResult = true;
            }
            catch (Exception exc)
            {
                MainWindow.HandleException(exc);
            }
        }

        // https://stackoverflow.com/questions/1600962/displaying-the-build-date
        public string BuildDate
        {
            get
            {
                // Reads the timestamp text embedded as a manifest resource and trims surrounding
                // whitespace, such as a trailing newline. The resource is reopened on every
                // access.
                using (Stream stream = typeof(AboutWindow).Assembly
                    .GetManifestResourceStream("PortableLumberGrader.build_timestamp.txt"))
                using (StreamReader reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd().Trim();
                }
            }
        }

        public string GitHash
        {
            get
            {
                // Uses the same embedded-resource pattern as BuildDate, reading the hash resource
                // instead.
                using (Stream stream = typeof(AboutWindow).Assembly
                    .GetManifestResourceStream("PortableLumberGrader.git_hash.txt"))
                using (StreamReader reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd().Trim();
                }
            }
        }
    }
}
