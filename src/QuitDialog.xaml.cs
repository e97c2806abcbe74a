using System;
using System.Windows;
using MelraVik.Helpers;

namespace MelraVik
{
    /// <summary>
    /// A modal question over the main window with a confirm and a cancel button. Without options it
    /// asks whether to quit the installer.
    /// </summary>
    public partial class QuitDialog : Window
    {
        public class QuitDialogOptions
        {
            public string Text { get; set; }
            public string ConfirmationText { get; set; }
            public string CancelText { get; set; }
            public Action ConfirmationAction { get; set; }
            public Action CancelAction { get; set; }
        }

        private readonly QuitDialogOptions _options;

        public QuitDialog(MainWindow owner, QuitDialogOptions options)
        {
            _options = options ?? new QuitDialogOptions
            {
                Text = LocalizationHelper.Instance.GetString("QuitDialogText"),
                ConfirmationText = LocalizationHelper.Instance.GetString("QuitDialogConfirmButtonText"),
                CancelText = LocalizationHelper.Instance.GetString("QuitDialogCancelButtonText")
            };

            Owner = owner;
            FlowDirection = owner.FlowDirection;

            InitializeComponent();

            QuitDialogText.Text = _options.Text;
            ConfirmButton.Content = _options.ConfirmationText;
            CancelButton.Content = _options.CancelText;
        }

        private void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            // The dialog closes before the action runs, since the action may shut the app down.
            DialogResult = true;
            _options.ConfirmationAction?.Invoke();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            _options.CancelAction?.Invoke();
        }
    }
}
