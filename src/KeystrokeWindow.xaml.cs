using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace ButtonSettings
{
    /// <summary>
    /// Records the keystroke of a button, as WPF Key names in the form "[LeftCtrl]+[C]" that
    /// MainWindow.SetKeystrokeWithIndex parses, and its optional name.
    /// </summary>
    public partial class KeystrokeWindow : Window
    {
        /// <summary>
        /// The button whose KeyStroke and KeyName settings this dialog edits, 2 to 8.
        /// </summary>
        public int ButtonSelected;

        public string ProjectModel;

        private const int MaxKeys = 3;
        private List<Key> capturedKeys = new List<Key>();
        private HashSet<Key> heldKeys = new HashSet<Key>();

        public KeystrokeWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Keystroke_TB.Text = (string)Properties.Settings.Default["KeyStroke" + ButtonSelected];
            KeyName_TB.Text = (string)Properties.Settings.Default["KeyName" + ButtonSelected];
        }

        /// <summary>
        /// A press after all keys were released starts a new keystroke.
        /// </summary>
        private void Keystroke_TB_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            e.Handled = true;
            if (e.IsRepeat)
            {
                return;
            }
            if (heldKeys.Count == 0)
            {
                capturedKeys.Clear();
            }
            Key key = PressedKey(e);
            heldKeys.Add(key);
            if (!capturedKeys.Contains(key) && (capturedKeys.Count < MaxKeys))
            {
                capturedKeys.Add(key);
            }
            List<string> names = new List<string>();
            foreach (Key captured in capturedKeys)
            {
                names.Add("[" + captured + "]");
            }
            Keystroke_TB.Text = String.Join("+", names);
        }

        private void Keystroke_TB_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            e.Handled = true;
            heldKeys.Remove(PressedKey(e));
        }

        /// <summary>
        /// With Alt held, the real key comes in SystemKey.
        /// </summary>
        private static Key PressedKey(KeyEventArgs e)
        {
            return (e.Key == Key.System) ? e.SystemKey : e.Key;
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            if (Keystroke_TB.Text == String.Empty)
            {
                MessageBox.Show(this, "Press the keys of the keystroke first.", Title);
                return;
            }
            Properties.Settings.Default["KeyStroke" + ButtonSelected] = Keystroke_TB.Text;
            Properties.Settings.Default["KeyName" + ButtonSelected] = KeyName_TB.Text;
            Properties.Settings.Default.Save();
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
