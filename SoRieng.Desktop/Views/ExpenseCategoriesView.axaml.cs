/*
 * Code-behind that only loads its XAML, and ViewLocator finds it by name.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace SoRieng.Desktop.Views;

public partial class ExpenseCategoriesView : UserControl
{
    public ExpenseCategoriesView()
    {
        InitializeComponent();
    }
}
