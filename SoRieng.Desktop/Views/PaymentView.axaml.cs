using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Input;
namespace SoRieng.Desktop.Views
{
    /// <summary>
    /// Xử lý cho PaymentView.axaml
    /// </summary>
    public partial class PaymentView : UserControl
    {
        /// <summary>
        /// Tạo thể hiện mới cho `PaymentView`.
        /// </summary>
        public PaymentView()
        {
            InitializeComponent();
        }
        protected override void OnLoaded(RoutedEventArgs e)
        {
            base.OnLoaded(e);
            // Focus needs an attached control, so it is set on load rather than in the
            // constructor.
            First.Focus();
        }
    }
}
