// Stand-in for the HandyControl library: only the members that norveren calls.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("https://handyorg.github.io/handycontrol", "HandyControl.Controls")]

namespace HandyControl.Controls
{
    /// <summary>
    /// 圆形进度条（以普通进度条代替）
    /// </summary>
    public class CircleProgressBar : System.Windows.Controls.ProgressBar
    {
    }

    /// <summary>
    /// 消息框
    /// </summary>
    public static class MessageBox
    {
        public static MessageBoxResult Error(string messageBoxText)
        {
            return System.Windows.MessageBox.Show(messageBoxText, "", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public static MessageBoxResult Success(string messageBoxText)
        {
            return System.Windows.MessageBox.Show(messageBoxText, "", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
