using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
namespace SoRieng.Desktop.Views;
public partial class PartnerEditorView : UserControl
{
    public PartnerEditorView()
    {
        InitializeComponent();
    }

    [ExcludeFromCodeCoverage]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.22.0")]
    public void InitializeComponent(
    #if !IS_DESIGN
    bool loadXaml = true
    #else
    bool loadXaml = false
    #endif
    )

    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
