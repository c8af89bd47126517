/*
 * Modal prompt that blurs the main window while open, clears the blur on either button, and
 * returns true for close, false for keep.
 */
using System.Windows;

namespace ValleTo
{
    /// <summary>
    /// Remind.xaml 的交互逻辑
    /// </summary>
    public partial class Remind : Window
    {
        public Remind()
        {
            InitializeComponent();

            (Application.Current.MainWindow as MainWindow).BlurEffect = 5;
        }
        private void Button_Close_Click(object sender, RoutedEventArgs e)
        {
            (Application.Current.MainWindow as MainWindow).BlurEffect = 0;
            this.DialogResult = true;
            this.Close();
        }

        private void Button_Keep_Click(object sender, RoutedEventArgs e)
        {
            (Application.Current.MainWindow as MainWindow).BlurEffect = 0;
            // Under ShowDialog, setting DialogResult alone closes the window.
            this.DialogResult = false;
        }
    }
}
