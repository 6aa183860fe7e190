/*
 * Code-behind for an Avalonia user control whose constructor only loads its markup.
 */
using Avalonia.Controls;

namespace SoRieng.Desktop.Views;

public partial class StatsView : UserControl
{
    public StatsView() => InitializeComponent();
}
