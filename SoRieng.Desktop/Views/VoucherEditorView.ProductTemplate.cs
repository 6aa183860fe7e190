/*
 * Supplies the item template used to show Product values: one horizontal row with the name in
 * semibold, then SKU and model in the muted brush, the model in a smaller font.
 */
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
    /// <summary>
    /// The factory ignores both arguments and builds a new panel for every item; its bindings
    /// resolve against whatever Product the item container sets as DataContext.
    /// </summary>
    private static FuncDataTemplate<Product> CreateProductTemplate() =>
        new FuncDataTemplate<Product>((_, _) => new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Children =
            {
                new TextBlock
                {
                    // Each row binds to its own Product. Code and model take "MutedTextBrush" as a dynamic
                    // resource, so they follow theme changes.
                    [!TextBlock.TextProperty] = new Binding(nameof(Product.Name)),
                    FontWeight = FontWeight.SemiBold,
                },
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding(nameof(Product.Sku)),
                    [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("MutedTextBrush"),
                },
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding(nameof(Product.Model)),
                    [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("MutedTextBrush"),
                    FontSize = 12,
                },
            },
        });
}
