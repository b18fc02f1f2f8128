using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MoodOn.UI
{
    /// <summary>关于：程序名、版本、作者与关闭按钮，配色随 Theme。</summary>
    public sealed class AboutWindow : Window
    {
        public AboutWindow()
        {
            bool dark = Theme.IsDark;
            var foreground = new SolidColorBrush(Theme.Foreground(dark));
            var foregroundSub = new SolidColorBrush(Theme.ForegroundSub(dark));
            Title = "关于 MoodOn";
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = new SolidColorBrush(Theme.Background(dark));

            var stack = new StackPanel { Margin = new Thickness(36, 24, 36, 20), MinWidth = 200 };
            stack.Children.Add(new TextBlock { Text = "MoodOn", FontSize = 20, FontWeight = FontWeights.SemiBold, Foreground = foreground, HorizontalAlignment = HorizontalAlignment.Center });
            stack.Children.Add(new TextBlock { Text = "版本 " + Assembly.GetExecutingAssembly().GetName().Version, FontSize = 12, Margin = new Thickness(0, 8, 0, 0), Foreground = foregroundSub, HorizontalAlignment = HorizontalAlignment.Center });
            stack.Children.Add(new TextBlock { Text = "by Elbevo", FontSize = 12, Margin = new Thickness(0, 4, 0, 0), Foreground = foregroundSub, HorizontalAlignment = HorizontalAlignment.Center });
            var close = new Button { Content = "关闭", Width = 80, Margin = new Thickness(0, 18, 0, 0), IsDefault = true, IsCancel = true, HorizontalAlignment = HorizontalAlignment.Center };
            close.Click += (s, e) => Close();
            stack.Children.Add(close);
            Content = stack;
        }
    }
}
