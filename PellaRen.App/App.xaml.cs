using System.Windows;

namespace PellaRen.App;

/// <summary>
/// HOLO Project Studio — 애플리케이션 진입점.
///
/// App.xaml에서 StartupUri="MainWindow.xaml"로 자동 시작.
/// </summary>
public partial class App : System.Windows.Application
{
    /// <summary>
    /// Left empty because WPF's generated Main calls InitializeComponent before Run.
    /// </summary>
    public App()
    {
    }
}
