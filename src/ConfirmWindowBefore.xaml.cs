using System.Windows;

namespace ValleTo
{
    /// <summary>
    /// Shown before the flash begins; the main window stays blurred while it is open.
    /// </summary>
    public partial class ConfirmWindowBefore : Window
    {
        public ConfirmWindowBefore()
        {
            InitializeComponent();

            (Application.Current.MainWindow as MainWindow).BlurEffect = 5;
        }

        private void Button_I_get_it_Click(object sender, RoutedEventArgs e)
        {
            (Application.Current.MainWindow as MainWindow).BlurEffect = 0;
            this.Close();
        }
    }
}
