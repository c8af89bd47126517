/*
 * Modal dialog that blurs the main window and lets the user pick a download site; the selection
 * handler keeps _select current, and after ShowDialog the caller reads it through GetSelect, with
 * true meaning retry.
 */
using System.Windows;
using System.Windows.Controls;

namespace ValleTo
{
    public partial class SelectDownSiteWindow : Window
    {
        /// <summary>
        /// Matches index 0, so GetSelect has a value before any selection change.
        /// </summary>
        private string _select = "Global";

        public SelectDownSiteWindow()
        {
            InitializeComponent();
            CB_DownloadSite.Items.Add("Global");
            CB_DownloadSite.Items.Add("China");
            CB_DownloadSite.SelectedIndex = 0;

            (Application.Current.MainWindow as MainWindow).BlurEffect = 5;
        }

        /// <summary>
        /// 返回选择的点位
        /// </summary>
        /// <returns></returns>
        public string GetSelect() => _select;

        private void Button_Close_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            (Application.Current.MainWindow as MainWindow).BlurEffect = 0;
            this.Close();
        }

        private void Button_Retry_Click(object sender, RoutedEventArgs e)
        {
            (Application.Current.MainWindow as MainWindow).BlurEffect = 0;
            this.DialogResult = true;
        }

        private void CB_DownloadSide_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null selection leaves the previous choice in place.
            if (CB_DownloadSite.SelectedItem != null)
            {
                _select = CB_DownloadSite.SelectedItem.ToString();
            }
        }
    }
}
