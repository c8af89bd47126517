using System.Windows;

namespace ValleTo
{
    /// <summary>
    /// Shown after a successful update; MainWindow places it from its Width and Height.
    /// </summary>
    public partial class ConfirmWindow : Window
    {
        public ConfirmWindow()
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
