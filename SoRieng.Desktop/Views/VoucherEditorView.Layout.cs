/*
 * Builds the voucher editor's visual tree in code and binds its fields, lists and buttons by name
 * to data-context properties and commands. Product lines and payments are drawn through per-item
 * templates.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using SoRieng.Core.Data;
using SoRieng.Desktop.ViewModels;

namespace SoRieng.Desktop.Views;

public partial class VoucherEditorView : UserControl
{
    private AutoCompleteBox SearchBox = null!;

    /// <summary>
    /// SearchBox goes into a new NameScope, which is attached to the view and completed only after
    /// Content is built.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        SearchBox = new AutoCompleteBox
        {
            Name = "SearchBox",
            [!AutoCompleteBox.TextProperty] = new Binding("Search"),
            [!AutoCompleteBox.SelectedItemProperty] = new Binding("SearchPick"),
            [!AutoCompleteBox.ItemsSourceProperty] = new Binding("AllProducts"),
            FilterMode = AutoCompleteFilterMode.Custom,
            MinimumPrefixLength = 1,
            Watermark = "Gõ model / mã / tên, hoặc quét mã vạch – tem QR – SN rồi nhấn Enter",
            ItemTemplate = CreateProductTemplate()
        };
        nameScope.Register("SearchBox", SearchBox);

        Content = new StackPanel
        {
            Spacing = 14,
            Children =
            {
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("150,170,*,170"),
                    ColumnSpacing = 12,
                    RowDefinitions = new RowDefinitions("Auto,Auto"),
                    RowSpacing = 10,
                    Children =
                    {
                        new StackPanel
                        {
                            Children =
                            {
                                new TextBlock { Classes = { "label" }, Text = "Số phiếu" },
                                new TextBox
                                {
                                    [!TextBox.TextProperty] = new Binding("Code"),
                                    Watermark = "Tự sinh"
                                }
                            }
                        },
                        new StackPanel
                        {
                            [Grid.ColumnProperty] = 1,
                            Children =
                            {
                                new TextBlock { Classes = { "label" }, Text = "Ngày" },
                                new CalendarDatePicker
                                {
                                    [!CalendarDatePicker.SelectedDateProperty] = new Binding("Date"),
                                    HorizontalAlignment = HorizontalAlignment.Stretch
                                }
                            }
                        },
                        new StackPanel
                        {
                            [Grid.ColumnProperty] = 2,
                            [!Visual.IsVisibleProperty] = new Binding("HasPartner"),
                            Children =
                            {
                                new TextBlock
                                {
                                    Classes = { "label" },
                                    [!TextBlock.TextProperty] = new Binding("Ui.PartnerLabel")
                                },
                                new AutoCompleteBox
                                {
                                    [!AutoCompleteBox.TextProperty] = new Binding("PartnerName"),
                                    [!AutoCompleteBox.ItemsSourceProperty] = new Binding("PartnerNames"),
                                    FilterMode = AutoCompleteFilterMode.ContainsOrdinal,
                                    MinimumPrefixLength = 1,
                                    Watermark = "Gõ tên, chưa có sẽ tự tạo"
                                }
                            }
                        },
                        new StackPanel
                        {
                            [Grid.ColumnProperty] = 3,
                            [!Visual.IsVisibleProperty] = new Binding("HasPartner"),
                            Children =
                            {
                                new TextBlock { Classes = { "label" }, Text = "Số điện thoại" },
                                new TextBox { [!TextBox.TextProperty] = new Binding("PartnerPhone") }
                            }
                        },
                        new StackPanel
                        {
                            [Grid.ColumnProperty] = 2,
                            [!Visual.IsVisibleProperty] = new Binding("Ui.Reason"),
                            Children =
                            {
                                new TextBlock { Classes = { "label" }, Text = "Lý do (tính vào loại chi phí)" },
                                new ComboBox
                                {
                                    [!ItemsControl.ItemsSourceProperty] = new Binding("Reasons"),
                                    [!SelectingItemsControl.SelectedItemProperty] = new Binding("Reason"),
                                    HorizontalAlignment = HorizontalAlignment.Stretch
                                }
                            }
                        },
                        new StackPanel
                        {
                            [Grid.RowProperty] = 1,
                            [Grid.ColumnSpanProperty] = 2,
                            Children =
                            {
                                new TextBlock { Classes = { "label" }, Text = "Công trình / dự án" },
                                new ComboBox
                                {
                                    [!ItemsControl.ItemsSourceProperty] = new Binding("Projects"),
                                    [!SelectingItemsControl.SelectedItemProperty] = new Binding("Project"),
                                    HorizontalAlignment = HorizontalAlignment.Stretch
                                }
                            }
                        },
                        new StackPanel
                        {
                            [Grid.RowProperty] = 1,
                            [Grid.ColumnProperty] = 2,
                            [Grid.ColumnSpanProperty] = 2,
                            Children =
                            {
                                new TextBlock { Classes = { "label" }, Text = "Ghi chú" },
                                new TextBox { [!TextBox.TextProperty] = new Binding("Note") }
                            }
                        }
                    }
                },
                new Border
                {
                    Classes = { "card" },
                    Padding = new Thickness(12),
                    Child = new StackPanel
                    {
                        Spacing = 10,
                        Children =
                        {
                            new DockPanel
                            {
                                Children =
                                {
                                    new TextBlock
                                    {
                                        [DockPanel.DockProperty] = Dock.Left,
                                        Classes = { "h2" },
                                        Text = "Hàng hoá",
                                        VerticalAlignment = VerticalAlignment.Center,
                                        Margin = new Thickness(0, 0, 16, 0)
                                    },
                                    SearchBox
                                }
                            },
                            new Grid
                            {
                                ColumnDefinitions = new ColumnDefinitions("*,80,130,240,130,36"),
                                ColumnSpacing = 8,
                                Margin = new Thickness(4, 0, 4, 0),
                                Children =
                                {
                                    new TextBlock { Classes = { "label" }, Text = "Sản phẩm" },
                                    new TextBlock { [Grid.ColumnProperty] = 1, Classes = { "label" }, Text = "SL" },
                                    new TextBlock
                                    {
                                        [Grid.ColumnProperty] = 2,
                                        Classes = { "label" },
                                        [!TextBlock.TextProperty] = new Binding("Ui.PriceLabel")
                                    },
                                    new TextBlock
                                    {
                                        [Grid.ColumnProperty] = 3,
                                        Classes = { "label" },
                                        Text = "Số serial (SN), cách nhau |",
                                        [!Visual.IsVisibleProperty] = new Binding("Ui.Serials")
                                    },
                                    new TextBlock
                                    {
                                        [Grid.ColumnProperty] = 4,
                                        Classes = { "label" },
                                        Text = "Thành tiền",
                                        HorizontalAlignment = HorizontalAlignment.Right
                                    }
                                }
                            },
                            new ItemsControl
                            {
                                [!ItemsControl.ItemsSourceProperty] = new Binding("Lines"),
                                ItemTemplate = new FuncDataTemplate<EditLine>((_, _) => BuildLineTemplate())
                            },
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("ShortWarning"),
                                [!TextBlock.ForegroundProperty] = this.GetResourceObservable("WarningBrush").ToBinding(),
                                TextWrapping = TextWrapping.Wrap,
                                [!Visual.IsVisibleProperty] = new Binding("ShortWarning")
                                {
                                    Converter = StringConverters.IsNotNullOrEmpty
                                }
                            }
                        }
                    }
                },
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,320"),
                    ColumnSpacing = 20,
                    Children =
                    {
                        new StackPanel
                        {
                            Spacing = 10,
                            Children =
                            {
                                new Grid
                                {
                                    ColumnDefinitions = new ColumnDefinitions("*,*,*"),
                                    ColumnSpacing = 12,
                                    [!Visual.IsVisibleProperty] = new Binding("Ui.Fees"),
                                    Children =
                                    {
                                        new StackPanel
                                        {
                                            [!Visual.IsVisibleProperty] = new Binding("Ui.Discount"),
                                            Children =
                                            {
                                                new TextBlock { Classes = { "label" }, Text = "Giảm giá cho khách" },
                                                new TextBox { [!TextBox.TextProperty] = new Binding("DiscountText") }
                                            }
                                        },
                                        new StackPanel
                                        {
                                            [Grid.ColumnProperty] = 1,
                                            Children =
                                            {
                                                new TextBlock { Classes = { "label" }, Text = "Phí ship MÌNH trả" },
                                                new TextBox { [!TextBox.TextProperty] = new Binding("ShippingText") }
                                            }
                                        },
                                        new StackPanel
                                        {
                                            [Grid.ColumnProperty] = 2,
                                            Children =
                                            {
                                                new TextBlock { Classes = { "label" }, Text = "Chi phí khác (lắp đặt, hoa hồng…)" },
                                                new TextBox { [!TextBox.TextProperty] = new Binding("OtherFeeText") }
                                            }
                                        }
                                    }
                                },
                                new StackPanel
                                {
                                    [!Visual.IsVisibleProperty] = new Binding("Ui.Discount"),
                                    Children =
                                    {
                                        new StackPanel
                                        {
                                            [!Visual.IsVisibleProperty] = new Binding("!Ui.Fees"),
                                            Children =
                                            {
                                                new TextBlock { Classes = { "label" }, Text = "Giảm giá cho khách" },
                                                new TextBox
                                                {
                                                    [!TextBox.TextProperty] = new Binding("DiscountText"),
                                                    Width = 200,
                                                    HorizontalAlignment = HorizontalAlignment.Left
                                                }
                                            }
                                        }
                                    }
                                },
                                new StackPanel
                                {
                                    Orientation = Orientation.Horizontal,
                                    Spacing = 12,
                                    [!Visual.IsVisibleProperty] = new Binding("ShowPaidNow"),
                                    Children =
                                    {
                                        new CheckBox
                                        {
                                            [!ContentControl.ContentProperty] = new Binding("Ui.PaidLabel"),
                                            [!ToggleButton.IsCheckedProperty] = new Binding("PaidFull"),
                                            VerticalAlignment = VerticalAlignment.Bottom
                                        },
                                        new StackPanel
                                        {
                                            Children =
                                            {
                                                new TextBlock
                                                {
                                                    Classes = { "label" },
                                                    Text = "Số tiền (bỏ chọn ô bên trái để ghi nợ / trả một phần)"
                                                },
                                                new TextBox
                                                {
                                                    [!TextBox.TextProperty] = new Binding("PaidNowText"),
                                                    Width = 200,
                                                    HorizontalAlignment = HorizontalAlignment.Left,
                                                    [!InputElement.IsEnabledProperty] = new Binding("!PaidFull")
                                                }
                                            }
                                        },
                                        new ComboBox
                                        {
                                            [!ItemsControl.ItemsSourceProperty] = new Binding("PayMethods"),
                                            [!SelectingItemsControl.SelectedItemProperty] = new Binding("PayMethod"),
                                            VerticalAlignment = VerticalAlignment.Bottom,
                                            Width = 150
                                        }
                                    }
                                },
                                new Border
                                {
                                    Classes = { "card" },
                                    Padding = new Thickness(12),
                                    [!Visual.IsVisibleProperty] = new Binding("ShowPayments"),
                                    Child = new StackPanel
                                    {
                                        Spacing = 6,
                                        Children =
                                        {
                                            new DockPanel
                                            {
                                                Children =
                                                {
                                                    new Button
                                                    {
                                                        [DockPanel.DockProperty] = Dock.Right,
                                                        Content = "+ Ghi thanh toán",
                                                        [!Button.CommandProperty] = new Binding("AddPaymentCommand"),
                                                        Padding = new Thickness(10, 4, 10, 4)
                                                    },
                                                    new TextBlock
                                                    {
                                                        Classes = { "h2" },
                                                        Text = "Thanh toán",
                                                        VerticalAlignment = VerticalAlignment.Center
                                                    }
                                                }
                                            },
                                            new TextBlock
                                            {
                                                [!TextBlock.TextProperty] = new Binding("PaymentSummary"),
                                                Classes = { "muted" }
                                            },
                                            new ItemsControl
                                            {
                                                [!ItemsControl.ItemsSourceProperty] = new Binding("Payments"),
                                                ItemTemplate = new FuncDataTemplate<Payment>((_, _) => BuildPaymentItem())
                                            }
                                        }
                                    }
                                }
                            }
                        },
                        new Border
                        {
                            [Grid.ColumnProperty] = 1,
                            Classes = { "card" },
                            VerticalAlignment = VerticalAlignment.Top,
                            Child = new Grid
                            {
                                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                                RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
                                RowSpacing = 6,
                                Children =
                                {
                                    new TextBlock { Text = "Tiền hàng", Classes = { "muted" } },
                                    new TextBlock
                                    {
                                        [Grid.ColumnProperty] = 1,
                                        [!TextBlock.TextProperty] = new Binding("AmountText")
                                    },
                                    new TextBlock
                                    {
                                        [Grid.RowProperty] = 1,
                                        Text = "Tổng phải thanh toán",
                                        FontWeight = FontWeight.SemiBold
                                    },
                                    new TextBlock
                                    {
                                        [Grid.RowProperty] = 1,
                                        [Grid.ColumnProperty] = 1,
                                        [!TextBlock.TextProperty] = new Binding("NetText"),
                                        FontWeight = FontWeight.Bold,
                                        FontSize = 18,
                                        [!TextBlock.ForegroundProperty] = this.GetResourceObservable("AccentBrush").ToBinding()
                                    },
                                    new TextBlock
                                    {
                                        [Grid.RowProperty] = 2,
                                        Text = "Lãi tạm tính",
                                        Classes = { "muted" },
                                        [!Visual.IsVisibleProperty] = new Binding("ShowProfit")
                                    },
                                    new TextBlock
                                    {
                                        [Grid.RowProperty] = 2,
                                        [Grid.ColumnProperty] = 1,
                                        [!TextBlock.TextProperty] = new Binding("ProfitText"),
                                        [!TextBlock.ForegroundProperty] = this.GetResourceObservable("SuccessBrush").ToBinding(),
                                        [!Visual.IsVisibleProperty] = new Binding("ShowProfit")
                                    }
                                }
                            }
                        }
                    }
                },
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("Error"),
                    [!TextBlock.ForegroundProperty] = this.GetResourceObservable("AccentBrush").ToBinding()
                },
                new DockPanel
                {
                    Children =
                    {
                        new StackPanel
                        {
                            [DockPanel.DockProperty] = Dock.Left,
                            Orientation = Orientation.Horizontal,
                            Spacing = 8,
                            Children =
                            {
                                new Button
                                {
                                    Classes = { "danger" },
                                    Content = "Xoá phiếu",
                                    [!Button.CommandProperty] = new Binding("DeleteCommand"),
                                    [!Visual.IsVisibleProperty] = new Binding("IsExisting")
                                },
                                new Button
                                {
                                    Content = "Chuyển thành phiếu bán",
                                    [!Button.CommandProperty] = new Binding("ToSaleCommand"),
                                    [!Visual.IsVisibleProperty] = new Binding("IsQuote")
                                },
                                new Button
                                {
                                    Content = "Khách trả hàng",
                                    [!Button.CommandProperty] = new Binding("ToReturnCommand"),
                                    [!Visual.IsVisibleProperty] = new Binding("IsSale")
                                },
                                new Button
                                {
                                    Content = "In PDF",
                                    [!Button.CommandProperty] = new Binding("PrintPdfCommand"),
                                    [!Visual.IsVisibleProperty] = new Binding("CanPrint"),
                                    [ToolTip.TipProperty] = "In theo nội dung đã lưu"
                                }
                            }
                        },
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 8,
                            HorizontalAlignment = HorizontalAlignment.Right,
                            Children =
                            {
                                new Button
                                {
                                    Content = "Huỷ",
                                    [!Button.CommandProperty] = new Binding("CancelCommand"),
                                    IsCancel = true
                                },
                                new Button
                                {
                                    Classes = { "primary" },
                                    Content = "Lưu phiếu (Ctrl+S)",
                                    [!Button.CommandProperty] = new Binding("SaveCommand"),
                                    HotKey = KeyGesture.Parse("Ctrl+S")
                                }
                            }
                        }
                    }
                }
            }
        };

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    // One payment row: date · amount · method, note, with a delete button (VoucherEditorView.axaml).
    private static Control BuildPaymentItem() =>
        (Control)AvaloniaXamlLoader.Load(new Uri("avares://SoRieng/Views/VoucherEditorView.axaml"));
}
