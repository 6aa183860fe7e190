/*
 * A KPI card control whose title, value, caption and accent are styled properties that markup can
 * bind. Top maps the accent name to a pen resource, falls back to the teal pen for any unknown
 * name, and is null when that resource is absent or is not a Pen. ValueFg returns a fixed-colour
 * brush for every accent except teal; for teal it returns null, which leaves the default
 * foreground.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace SoRieng.Desktop.Views.Common;

public partial class Kpi : UserControl
{
    public static readonly StyledProperty<string> TitleProperty =
        AvaloniaProperty.Register<Kpi, string>(nameof(Title), "");
    public static readonly StyledProperty<string> ValueProperty =
        AvaloniaProperty.Register<Kpi, string>(nameof(Value), "");
    public static readonly StyledProperty<string> CaptionProperty =
        AvaloniaProperty.Register<Kpi, string>(nameof(Caption), "");
    /// <summary>
    /// Because Accent defaults to "teal", a card with no accent set uses the teal pen and no value
    /// brush.
    /// </summary>
    public static readonly StyledProperty<string> AccentProperty =
        AvaloniaProperty.Register<Kpi, string>(nameof(Accent), "teal");

    public string Title { get => GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public string Value { get => GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public string Caption { get => GetValue(CaptionProperty); set => SetValue(CaptionProperty, value); }
    public string Accent { get => GetValue(AccentProperty); set => SetValue(AccentProperty, value); }

    public Pen? Top => this.FindResource(Accent switch
    {
        "teal"  => "Kpi.TopTealPen",
        "amber" => "Kpi.TopAmberPen",
        "pink"  => "Kpi.TopPinkPen",
        "red"   => "Kpi.TopRedPen",
        _       => "Kpi.TopTealPen"
    }) as Pen;

    public IBrush? ValueFg
        => (Accent != "teal") ? new SolidColorBrush(Color.FromRgb(216, 81, 103)) : null;

    public Kpi()
    {
        InitializeComponent();
    }
}
