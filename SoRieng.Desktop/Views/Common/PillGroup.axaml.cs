/*
 * A pill selector control that exposes the selected label and a Nullable flag as styled
 * properties, so markup can bind them. Selected starts as null and Nullable starts as false.
 */
using Avalonia;
using Avalonia.Controls;

namespace SoRieng.Desktop.Views.Common;

public partial class PillGroup : UserControl
{
    public static readonly StyledProperty<string?> SelectedProperty =
        AvaloniaProperty.Register<PillGroup, string?>(nameof(Selected));
    public static readonly StyledProperty<bool> NullableProperty =
        AvaloniaProperty.Register<PillGroup, bool>(nameof(Nullable));

    public string?  Selected
    {
        get => GetValue(SelectedProperty);
        set => SetValue(SelectedProperty, value);
    }
    public bool Nullable { get => GetValue(NullableProperty); set => SetValue(NullableProperty, value); }

    public PillGroup()
    {
        InitializeComponent();
    }
}
