/*
 * Avalonia user control code-behind; the constructor only loads the control's markup-defined
 * layout.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using SoRieng.Desktop.Services;
using SoRieng.Desktop.ViewModels;

namespace SoRieng.Desktop.Views;

public partial class LabelPrintView : UserControl
{
	public LabelPrintView()
	{
		// Named child controls from the markup exist only after this call.
		InitializeComponent();
	}
}
