using Avalonia.Controls;

namespace SoRieng.Desktop.Views;

/// <summary>Cửa sổ chính: hiện Content của MainViewModel (khoá hoặc vỏ app) qua ViewLocator.</summary>
public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();
}
