/*
 * An about window with one button, which closes just this window and nothing else.
 */
using System.Windows;

namespace ValleTo
{
    public partial class AboutPage : Window
    {
        public AboutPage()
        {
            InitializeComponent();
        }

        private void Button_Close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
