using HappyTyping.ViewModel;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace HappyTyping
{
    public partial class MainWindow : Window
    {
        private readonly MainViewModel _viewModel = new MainViewModel();

        public MainWindow()
        {
            InitializeComponent();
            DataContext = _viewModel;
        }

        /// <summary>
        /// Lines are wrapped to the lines area, less its scroll bar and the padding of a line and
        /// its box.
        /// </summary>
        private void UpdateLinesLayout(object sender, RoutedEventArgs e)
        {
            // Example: a 600-wide area with a 17-wide scroll bar leaves 600 - 17 - 24 = 559 for
            // text. PixelsPerDip lets text be measured at this screen's scale.
            _viewModel.SetLayout(
                LinesArea.ActualWidth - SystemParameters.VerticalScrollBarWidth - 24,
                VisualTreeHelper.GetDpi(this).PixelsPerDip);
        }

        private void Line_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            var item = (LineItem)((TextBox)sender).DataContext;
            // The current line is found by the item's index in LineItems, so each box's
            // DataContext must be an item that list holds.
            _viewModel.SetCurrentLine(_viewModel.LineItems.IndexOf(item));
        }

        // Enter moves to the next line's box.
        private void Line_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;

            ((TextBox)sender).MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            // Marking the key handled keeps the TextBox itself from acting on Enter.
            e.Handled = true;
        }

        private void Line_SourceUpdated(object sender, DataTransferEventArgs e)
        {
            // This runs after each edit is pushed to the view model, so the summary appears as
            // soon as the article is completed.
            if (_viewModel.IsArticleCompleted())
            {
                MessageBox.Show(this,
                    $"Article completed.\nAccuracy: {_viewModel.Accuracy}%\nSpeed: {_viewModel.WordsPerMinute} WPM",
                    "HappyTyping");
            }
        }

        private void Open_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter = "Text, Word or PDF files|*.txt;*.docx;*.pdf"
            };

            // ShowDialog returns a nullable bool, so cancel and null are both treated as no file
            // chosen.
            if (dialog.ShowDialog(this) == true)
                _viewModel.LoadFromFile(dialog.FileName);
        }

        private void Paste_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.LoadFromPastedText(Clipboard.GetText());
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.DeleteArticle();
        }
    }
}
