/*
 * A modal dialog with one or two buttons. ShowDialog blocks until a button's click handler records
 * that button's result and closes the window, then returns that result. The two-button constructor
 * runs the one-button constructor first and then adds the second button.
 */
using System.Windows;

namespace SWFWUpdater
{
    /// <summary>
    /// The program's dialog: a message that wraps and scrolls, and one or two buttons.
    /// ShowDialog returns the result of the button clicked.
    /// </summary>
    public partial class FormMessageBox : Window
    {
        private readonly MessageBoxResult _button1Result;
        private readonly MessageBoxResult _button2Result;
        /// <summary>
        /// Stays None when the window is closed without a button, for example from the title bar.
        /// </summary>
        private MessageBoxResult _result = MessageBoxResult.None;

        public FormMessageBox(string message, string title, string button1Text, MessageBoxResult button1Result)
        {
            InitializeComponent();
            MessageText.Text = message;
            Title = title;
            Button1.Content = button1Text;
            _button1Result = button1Result;
        }

        /// <summary>
        /// Only this constructor makes Button2 visible, so dialogs built with the other constructor
        /// keep a single button.
        /// </summary>
        public FormMessageBox(string message, string title, string button1Text, MessageBoxResult button1Result,
            string button2Text, MessageBoxResult button2Result)
            : this(message, title, button1Text, button1Result)
        {
            Button2.Content = button2Text;
            Button2.Visibility = Visibility.Visible;
            _button2Result = button2Result;
        }

        /// <summary>
        /// This hides Window.ShowDialog with `new`. A caller that holds the dialog as a Window gets
        /// the base bool? result instead of this one.
        /// </summary>
        public new MessageBoxResult ShowDialog()
        {
            // Returns only after a click handler or the user has closed the window.
            base.ShowDialog();
            return _result;
        }

        private void Button1_OnClick(object sender, RoutedEventArgs e)
        {
            _result = _button1Result;
            Close();
        }

        private void Button2_OnClick(object sender, RoutedEventArgs e)
        {
            _result = _button2Result;
            Close();
        }
    }
}
