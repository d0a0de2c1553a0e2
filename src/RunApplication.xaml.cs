/*
 * Edits the program a button launches and its caption, kept in the user settings
 * ApplicationPath<n> and ApplicationName<n>, where n is ButtonSelected. Loading fills both boxes
 * from those settings, Browse picks an .exe, and OK saves both settings and closes the dialog with
 * a true result.
 */
using System;
using System.IO;
using System.Windows;
using Microsoft.Win32;

namespace ButtonSettings
{
    /// <summary>
    /// Chooses the program that a button starts, and the name MainWindow shows as its caption.
    /// </summary>
    public partial class RunApplication : Window
    {
        /// <summary>
        /// The button whose ApplicationPath and ApplicationName settings this dialog edits, 2 to
        /// 8.
        /// </summary>
        public int ButtonSelected;

        public string ProjectModel;

        public RunApplication()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // ButtonSelected must be set before the window loads; for 3 this reads
            // ApplicationName3 and ApplicationPath3.
            AppName_TB.Text = (string)Properties.Settings.Default["ApplicationName" + ButtonSelected];
            AppPath_TB.Text = (string)Properties.Settings.Default["ApplicationPath" + ButtonSelected];
        }

        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = "Programs (*.exe)|*.exe";
            if (dialog.ShowDialog(this) == true)
            {
                AppPath_TB.Text = dialog.FileName;
                // A name already typed is kept; otherwise a chosen C:\Tools\calc.exe gives the
                // name calc.
                if (AppName_TB.Text == String.Empty)
                {
                    AppName_TB.Text = Path.GetFileNameWithoutExtension(dialog.FileName);
                }
            }
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            if (AppPath_TB.Text == String.Empty)
            {
                MessageBox.Show(this, "Choose a program first.", Title);
                // The dialog stays open and nothing is written while no path is chosen.
                return;
            }
            Properties.Settings.Default["ApplicationPath" + ButtonSelected] = AppPath_TB.Text;
            Properties.Settings.Default["ApplicationName" + ButtonSelected] = AppName_TB.Text;
            // Both values were set only in memory above; Save persists them together.
            Properties.Settings.Default.Save();
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
