// テスト用: WPF は Linux で動かないため、MainWindow.xaml.cs が使う WPF の型と XAML の生成部分だけを置き換える。
namespace System.Windows
{
    public class RoutedEventArgs : EventArgs { }

    public class Window
    {
        public void Hide() { }
    }

    public class Application
    {
        /// <summary>
        /// Set once at type load, so Application.Current.MainWindow is a Window whose Hide does
        /// nothing.
        /// </summary>
        public static Application Current = new Application();
        public Window MainWindow = new Window();
        public void Shutdown() { }
    }
}

namespace EgRM
{
    public partial class MainWindow
    {
        public class ListView
        {
            public object ItemsSource;
        }

        private ListView listCam;

        /// <summary>
        /// Creates only listCam; no other XAML element is built.
        /// </summary>
        private void InitializeComponent()
        {
            listCam = new ListView();
        }
    }
}
