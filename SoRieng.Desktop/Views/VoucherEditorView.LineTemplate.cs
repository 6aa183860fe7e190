/*
 * Builds in code the control for one voucher line: a border with a bottom rule around a six-column
 * grid whose cells bind by path to the line object in the DataContext. The text boxes edit
 * quantity, price and serials through the line's text properties, while the amount is shown
 * read-only through Conv.Money. The serial picker and the delete button reach their commands on
 * the DataContext of the nearest enclosing UserControl and pass the line itself, so row actions
 * are handled by that control's view model.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using SoRieng.Desktop.Converters;

namespace SoRieng.Desktop.Views;

// One editable line: item, quantity, unit price, serial numbers, amount, with a delete button.
public partial class VoucherEditorView : UserControl
{
    /// <summary>
    /// Each call returns a new border with its own grid and children, so one call is needed per row
    /// and no control is shared between rows.
    /// </summary>
    private static Control BuildLineTemplate()
    {
        var border = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(4, 6, 4, 6),
        };
        // The border brush follows the "LineBrush" resource, so it updates with the theme. The lookup
        // resolves only once the border is in a tree.
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("LineBrush"));

        // Column order must match the Grid.SetColumn indices below (0 name, 1 quantity, 2 price, 3
        // serials, 4 amount, 5 delete); only the name column stretches, the others keep fixed
        // widths.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,80,130,240,130,36"),
            ColumnSpacing = 8,
        };
        border.Child = grid;

        var name = new TextBlock { FontWeight = FontWeight.SemiBold };
        name.Bind(TextBlock.TextProperty, new Binding("Product.Name"));
        var code = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        code.Bind(TextBlock.TextProperty, new Binding("Product.Sku"));
        code.Classes.Add("muted");
        // No column is set, so the name and code stack lands in column 0.
        grid.Children.Add(new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Children = { name, code },
        });

        var quantity = new TextBox { HorizontalContentAlignment = HorizontalAlignment.Right };
        Grid.SetColumn(quantity, 1);
        quantity.Bind(TextBox.TextProperty, new Binding("QtyText"));
        // The box carries the "short" class only while Short is true.
        quantity.BindClass("short", new Binding("Short"), null!);
        grid.Children.Add(quantity);

        var unitPrice = new TextBox { HorizontalContentAlignment = HorizontalAlignment.Right };
        Grid.SetColumn(unitPrice, 2);
        unitPrice.Bind(TextBox.TextProperty, new Binding("PriceText"));
        grid.Children.Add(unitPrice);

        var serials = new DockPanel();
        Grid.SetColumn(serials, 3);
        // When CanSerial is false the panel hides, but the fixed 240 column still takes its
        // width.
        serials.Bind(Visual.IsVisibleProperty, new Binding("CanSerial"));
        var pickSerials = new Button
        {
            Content = "…",
            Padding = new Thickness(8, 4, 8, 4),
            Margin = new Thickness(4, 0, 0, 0),
        };
        // The button is docked right and added before the text box, because a DockPanel's last
        // child fills the space that is left.
        DockPanel.SetDock(pickSerials, Dock.Right);
        ToolTip.SetTip(pickSerials, "Chọn SN");
        // The row's own DataContext is the line, so the command is looked up on the DataContext of
        // the nearest UserControl ancestor instead.
        pickSerials.Bind(Button.CommandProperty, new Binding("DataContext.PickSerialsCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
        });
        // An empty binding passes the row's DataContext, the line, as the parameter.
        pickSerials.Bind(Button.CommandParameterProperty, new Binding());
        serials.Children.Add(pickSerials);
        var serialNumbers = new TextBox();
        serialNumbers.Bind(TextBox.TextProperty, new Binding("SerialsText"));
        serials.Children.Add(serialNumbers);
        grid.Children.Add(serials);

        var amount = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeight.SemiBold,
        };
        Grid.SetColumn(amount, 4);
        amount.Bind(TextBlock.TextProperty, new Binding("Total") { Converter = Conv.Money });
        grid.Children.Add(amount);

        var remove = new Button
        {
            Content = "✕",
            Padding = new Thickness(8, 4, 8, 4),
        };
        Grid.SetColumn(remove, 5);
        remove.Classes.Add("danger");
        ToolTip.SetTip(remove, "Bỏ dòng này");
        remove.Bind(Button.CommandProperty, new Binding("DataContext.RemoveLineCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
        });
        remove.Bind(Button.CommandParameterProperty, new Binding());
        grid.Children.Add(remove);

        return border;
    }
}
