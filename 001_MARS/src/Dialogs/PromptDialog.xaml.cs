/*
 * Asks the user for one line of text in a modal window and returns the trimmed input.
 */
using System.Windows;
using MARS.UI;

namespace MARS.Dialogs
{
    public partial class PromptDialog : Window
    {
        public string Result { get; private set; } = "";

        public PromptDialog(string title, string prompt, string initial = "", string hint = null)
        {
            InitializeComponent();
            Title = title;
            PromptText.Text = prompt;
            InputBox.Text = initial;
            if (hint != null) HintText.Text = hint;
            Loaded += (_, _) => { InputBox.Focus(); InputBox.SelectAll(); };
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // The input is trimmed before it is stored, so text made only of spaces ends up empty.
            Result = InputBox.Text?.Trim() ?? "";
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        public static string Show(Window owner, string title, string prompt, string initial = "", string hint = null)
        {
            var dialog = new PromptDialog(title, prompt, initial, hint) { Owner = owner };
            // Cancel, closing the window or an empty answer all give null, so callers test only
            // for null.
            if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.Result))
                return dialog.Result;
            return null;
        }
    }
}
