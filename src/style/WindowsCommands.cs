/*
 * Defines two always-enabled window commands: one minimizes the Window passed as the parameter,
 * and the other opens the About page modally.
 */
using ValleTo.Properties;
using System;
using System.Windows;
using System.Windows.Input;

namespace ValleTo.style
{
    public class WindowMinimizeCommand : ICommand
    {
        public bool CanExecute(object parameter)
        {
            return true;
        }

        public event EventHandler CanExecuteChanged
        {

            // Subscriptions are dropped, since CanExecute always returns true and never changes.
            add { }
            remove { }
        }

        public void Execute(object parameter)
        {
            Window win = parameter as Window;
            if (parameter is Window) ((Window)parameter).WindowState = WindowState.Minimized;
        }
    }
    public class WindowAboutCommand : ICommand
    {
        public bool CanExecute(object parameter)
        {
            return true;
        }

        public event EventHandler CanExecuteChanged
        {

            add { }
            remove { }
        }

        public void Execute(object parameter)
        {
            // Any parameter other than a Window does nothing; the window itself is not used to
            // open the page.
            if (parameter is Window)
            {
                AboutPage about = new AboutPage();
                about.ShowDialog();
            }
        }
    }
}
