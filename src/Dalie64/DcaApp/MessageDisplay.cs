/*
 * Declares feedback to the user. IMessageDisplay shows a WPF message box, with OK, no icon and no
 * caption by default, and returns the button pressed. IProgressIndicator adds logging, progress
 * and a reset.
 */
using System.Windows;


namespace Dalie64.DcaApp
{
    public interface IMessageDisplay
    {
        MessageBoxResult ShowMessageBox(string theMessage,
                                        string theCaption = null,
                                        MessageBoxButton theButtons = MessageBoxButton.OK,
                                        MessageBoxImage theIcon = MessageBoxImage.None
                                        );
    }

    public interface IProgressIndicator : IMessageDisplay
    {
        void LogMessage(string theMessage);
        void ShowProgress(int theValue, string theMessage = null);
        void ResetProgressIndicator();
    }
}
