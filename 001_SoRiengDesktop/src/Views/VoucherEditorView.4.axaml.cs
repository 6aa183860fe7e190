using Avalonia.Controls;
using Avalonia.Input;

namespace SoRieng.Desktop.Views;

/// <summary>Voucher editor dialog UI.</summary>
public partial class VoucherEditorView : UserControl
{
    public VoucherEditorView()
    {
        // Loads the AXAML layout; without this call the row shows nothing.
        InitializeComponent();
    }
}
