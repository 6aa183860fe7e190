/*
 * Creates the expense editor control and runs its component setup.
 */
using Avalonia.Controls;

namespace SoRieng.Desktop.Views;

public partial class ExpenseEditorView : UserControl
{
    public ExpenseEditorView() => InitializeComponent();
}
