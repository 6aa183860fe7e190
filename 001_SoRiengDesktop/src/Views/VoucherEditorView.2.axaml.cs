using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using SoRieng.Core.Data;
using SoRieng.Core.Util;
using SoRieng.Desktop.ViewModels;

namespace SoRieng.Desktop.Views;

public partial class VoucherEditorView : UserControl
{
    public VoucherEditorView()
    {
        InitializeComponent();
        // Items that are not a Product never match. The query is checked against stock code, model
        // and name together.
        ProductBox.ItemFilter = (q, item) =>
            item is Product p && Text.Matches(q, new[] { p.Sku, p.Model, p.Name });
        // Picking a suggestion replaces the search text with an empty string, so the box is blank
        // again after every choice.
        ProductBox.ItemSelector = (text, item) => "";
        ProductBox.ItemTemplate = CreateProductTemplate();
    }

    private static FuncDataTemplate<Product> CreateProductTemplate() =>
        new FuncDataTemplate<Product>((_, _) => new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Children =
            {
                new TextBlock
                {
                    // Each row binds to its own Product. Code and model take "Muted" as a dynamic
                    // resource, so they follow theme changes.
                    [!TextBlock.TextProperty] = new Binding(nameof(Product.Name)),
                    FontWeight = FontWeight.SemiBold,
                },
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding(nameof(Product.Sku)),
                    [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("Muted"),
                },
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding(nameof(Product.Model)),
                    [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("Muted"),
                    FontSize = 12,
                },
            },
        });
}
