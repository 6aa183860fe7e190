using Avalonia.Controls;
using Avalonia.Markup.Xaml;
namespace SoRieng.Desktop.Views;
public partial class MoreView : UserControl { }
