/*
 * Builds the settings screen's control tree in code: a heading above a TabControl holding six tabs
 * (shop, license, backup, CSV, password, about), each produced by its own Build method. Every
 * input and button is wired by binding path strings to properties and commands on the DataContext,
 * so a misspelled name is not caught at compile time and only shows up as an unbound control at
 * runtime. Small static helpers create captions, notes, bound text boxes and command buttons with
 * shared style classes, and LoadAsset reads images from the app's embedded assets while the view
 * is being built.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace SoRieng.Desktop.Views
{
    public partial class MoreView : UserControl
    {
        /// <summary>
        /// Builds the whole view in code; no XAML is loaded. SelectedTab is an index into the
        /// Items list below, so reordering the Build calls changes which tab each index opens.
        /// </summary>
        private void InitializeComponent()
        {
            var tabs = new TabControl
            {
                [!TabControl.SelectedIndexProperty] = new Binding("SelectedTab"),
                Items =
                {
                    BuildShopTab(),
                    BuildLicenseTab(),
                    BuildBackupTab(),
                    BuildCsvTab(),
                    BuildPasswordTab(),
                    BuildAboutTab(),
                },
            };

            Content = new DockPanel
            {
                Children =
                {
                    new TextBlock
                    {
                        [DockPanel.DockProperty] = Dock.Top,
                        Classes = { "h1" },
                        Text = "Cài đặt",
                        Margin = new Thickness(0, 0, 0, 8),
                    },
                    tabs,
                },
            };
        }

        /// <summary>
        /// Lays the shop form and the logo column side by side in a two-column grid inside a scroll
        /// viewer. Both columns share one save command, and the logo note tells the user to press
        /// the save button after changing the logo.
        /// </summary>
        private TabItem BuildShopTab()
        {
            // The template is typed to VietQr.Bank, so it only applies to items of that type in
            // Banks. ShopBank should be one of the items in Banks, or the picker shows no
            // selection.
            var bankPicker = new ComboBox
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                [!ComboBox.ItemsSourceProperty] = new Binding("Banks"),
                [!ComboBox.SelectedItemProperty] = new Binding("ShopBank"),
                ItemTemplate = new FuncDataTemplate<SoRieng.Core.IO.VietQr.Bank>((bank, _) => BuildBankItem(bank)),
            };

            // Caption and bound box pairs in print order, ending with the save button. The
            // asterisk in the shop name caption is label text only; nothing in this view enforces
            // it.
            var details = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    Muted("In lên phiếu, báo giá, hoá đơn bán hàng (không phải hoá đơn điện tử).", wrap: true),
                    Label("Tên cửa hàng *"),
                    BoundTextBox("ShopName"),
                    Label("Số điện thoại"),
                    BoundTextBox("ShopPhone"),
                    Label("Địa chỉ"),
                    BoundTextBox("ShopAddress"),
                    Label("Ngân hàng nhận tiền (in mã VietQR lên phiếu)"),
                    bankPicker,
                    Label("Số tài khoản"),
                    BoundTextBox("BankAccount"),
                    Label("Chủ tài khoản (viết HOA không dấu)"),
                    BoundTextBox("BankHolder"),
                    Label("Lời cảm ơn cuối phiếu"),
                    BoundTextBox("InvoiceNote"),
                    CommandButton("Lưu thông tin", "SaveShopCommand", "primary", new Thickness(0, 8, 0, 0)),
                },
            };

            // Placed in grid column 1 through the attached property. The image is bound to
            // LogoImage and uses Uniform stretch, so any picture keeps its aspect ratio inside the
            // fixed 180 by 180 card.
            var logo = new StackPanel
            {
                [Grid.ColumnProperty] = 1,
                Spacing = 8,
                Children =
                {
                    Label("Logo (in trên phiếu)"),
                    new Border
                    {
                        Classes = { "card" },
                        Width = 180,
                        Height = 180,
                        HorizontalAlignment = HorizontalAlignment.Left,
                        Child = new Image
                        {
                            [!Image.SourceProperty] = new Binding("LogoImage"),
                            Stretch = Stretch.Uniform,
                        },
                    },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Children =
                        {
                            CommandButton("Chọn ảnh…", "PickLogoCommand"),
                            CommandButton("Bỏ logo", "ClearLogoCommand"),
                        },
                    },
                    Muted("Đổi logo xong bấm Lưu thông tin."),
                },
            };

            // "440,*" fixes the form column at 440 pixels and gives the logo column the remaining
            // width; the scroll viewer lets the form scroll when the window is shorter than the
            // stack of fields.
            return new TabItem
            {
                Header = "Cửa hàng",
                Content = new ScrollViewer
                {
                    Content = new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("440,*"),
                        ColumnSpacing = 24,
                        Margin = new Thickness(0, 8, 0, 8),
                        Children = { details, logo },
                    },
                },
            };
        }

        /// <summary>
        /// The status card is shown in both states, while the purchase grid, the key caption and
        /// the key entry row each bind IsVisible to !IsLicensed, so all three hide together once
        /// IsLicensed becomes true.
        /// </summary>
        private TabItem BuildLicenseTab()
        {
            // Left column of the purchase grid: numbered steps, the machine code with a copy
            // button, the price row, transfer details, order buttons and the seller email line.
            var steps = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    Heading("Cách mua (vĩnh viễn cho máy tính này)"),
                    new TextBlock
                    {
                        TextWrapping = TextWrapping.Wrap,
                        Text = "1. Quét mã QR bên phải bằng app ngân hàng (đã điền sẵn số tiền và nội dung).",
                    },
                    new TextBlock
                    {
                        TextWrapping = TextWrapping.Wrap,
                        Text = "2. Gửi ảnh giao dịch + mã máy qua email. Người bán gửi lại key.",
                    },
                    new TextBlock
                    {
                        TextWrapping = TextWrapping.Wrap,
                        Text = "3. Dán key vào ô dưới, bấm Kích hoạt. Dữ liệu đang có giữ nguyên.",
                    },
                    new TextBlock
                    {
                        Classes = { "label" },
                        Text = "Mã máy",
                        Margin = new Thickness(0, 6, 0, 0),
                    },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Children =
                        {
                            new SelectableTextBlock
                            {
                                // The machine code is selectable and uses a large monospace font,
                                // with Consolas tried first and the generic monospace family as
                                // fallback, so the user can read or copy it without ambiguous
                                // characters.
                                [!SelectableTextBlock.TextProperty] = new Binding("MachineCode"),
                                FontSize = 22,
                                FontWeight = FontWeight.Bold,
                                FontFamily = new FontFamily("Consolas,monospace"),
                                VerticalAlignment = VerticalAlignment.Center,
                            },
                            CommandButton("Chép", "CopyMachineCodeCommand"),
                        },
                    },
                    Label("Số tiền"),
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 10,
                        Children =
                        {
                            new TextBlock
                            {
                                // The struck-through list price and the discount note share the
                                // IsLaunchPrice flag, so they always appear or hide together. The
                                // bold PriceText is always shown.
                                [!TextBlock.TextProperty] = new Binding("ListPriceText"),
                                TextDecorations = TextDecorations.Strikethrough,
                                Classes = { "muted" },
                                VerticalAlignment = VerticalAlignment.Center,
                                [!IsVisibleProperty] = new Binding("IsLaunchPrice"),
                            },
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("PriceText"),
                                FontWeight = FontWeight.Bold,
                                FontSize = 18,
                                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("AccentBrush"),
                            },
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("LaunchText"),
                                Classes = { "muted" },
                                VerticalAlignment = VerticalAlignment.Center,
                                [!IsVisibleProperty] = new Binding("IsLaunchPrice"),
                            },
                        },
                    },
                    Label("Chuyển khoản"),
                    new SelectableTextBlock
                    {
                        [!SelectableTextBlock.TextProperty] = new Binding("BankText"),
                    },
                    Label("Nội dung chuyển khoản"),
                    new SelectableTextBlock
                    {
                        [!SelectableTextBlock.TextProperty] = new Binding("TransferNote"),
                        FontWeight = FontWeight.SemiBold,
                    },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Margin = new Thickness(0, 4, 0, 0),
                        Children =
                        {
                            CommandButton("Gửi email mua", "EmailOrderCommand"),
                            CommandButton("Chép thông tin mua", "CopyOrderCommand"),
                        },
                    },
                    new TextBlock
                    {
                        Classes = { "muted" },
                        [!TextBlock.TextProperty] = new Binding("SellerEmail") { StringFormat = "Email: {0}" },
                    },
                    Muted("Key gắn với máy này. Cài lại Windows hoặc đổi máy thì mua key mới (390.000 ₫, gửi thông tin mua cũ để đối chiếu). Không hoàn tiền.", wrap: true),
                },
            };

            // Sits in the grid's Auto column, so that column's width follows the 230 pixel image
            // plus the card's own padding; top alignment keeps the code level with the first step.
            var qrCard = new Border
            {
                [Grid.ColumnProperty] = 1,
                Classes = { "card" },
                VerticalAlignment = VerticalAlignment.Top,
                Child = new Image
                {
                    [!Image.SourceProperty] = new Binding("PayQr"),
                    Width = 230,
                    Height = 230,
                },
            };

            // MaxWidth 820 with left alignment stops the license content from stretching across
            // wide windows.
            return new TabItem
            {
                Header = "Bản quyền",
                Content = new ScrollViewer
                {
                    Content = new StackPanel
                    {
                        Spacing = 10,
                        Margin = new Thickness(0, 8, 0, 8),
                        MaxWidth = 820,
                        HorizontalAlignment = HorizontalAlignment.Left,
                        Children =
                        {
                            new Border
                            {
                                // The status text comes from LicenseStatus and is the only part of
                                // this tab that stays visible after activation.
                                Classes = { "card" },
                                Child = new TextBlock
                                {
                                    [!TextBlock.TextProperty] = new Binding("LicenseStatus"),
                                    TextWrapping = TextWrapping.Wrap,
                                    FontWeight = FontWeight.SemiBold,
                                },
                            },
                            new Grid
                            {
                                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                                ColumnSpacing = 24,
                                [!IsVisibleProperty] = new Binding("!IsLicensed"),
                                Children = { steps, qrCard },
                            },
                            new TextBlock
                            {
                                Classes = { "label" },
                                Text = "Key bản quyền",
                                [!IsVisibleProperty] = new Binding("!IsLicensed"),
                            },
                            new DockPanel
                            {
                                [!IsVisibleProperty] = new Binding("!IsLicensed"),
                                Children =
                                {
                                    DockedButton("Kích hoạt", "ActivateCommand", "primary"),
                                    new TextBox
                                    {
                                        [!TextBox.TextProperty] = new Binding("KeyInput"),
                                        Watermark = "Dán key người bán gửi",
                                    },
                                },
                            },
                        },
                    },
                },
            };
        }

        /// <summary>
        /// The backup folder box is read-only, so the folder changes only through
        /// PickBackupDirCommand.
        /// </summary>
        private TabItem BuildBackupTab()
        {
            // A single left-aligned column, at most 760 pixels wide: a warning card, the folder
            // row, the auto-backup checkbox, the last backup line, backup buttons, then the
            // restore section.
            return new TabItem
            {
                Header = "Sao lưu",
                Content = new ScrollViewer
                {
                    Content = new StackPanel
                    {
                        Spacing = 10,
                        Margin = new Thickness(0, 8, 0, 8),
                        MaxWidth = 760,
                        HorizontalAlignment = HorizontalAlignment.Left,
                        Children =
                        {
                            new Border
                            {
                                // Static warning text; it has no binding and does not change with
                                // any view-model state.
                                Classes = { "card" },
                                Child = new TextBlock
                                {
                                    TextWrapping = TextWrapping.Wrap,
                                    Text = "Dữ liệu chỉ nằm trên máy này. Cài lại Windows, hỏng ổ cứng là MẤT HẾT nếu không có bản sao lưu. Nên chọn thư mục sao lưu trên USB hoặc ổ khác, thỉnh thoảng chép ra ngoài (Google Drive, Zalo cho chính mình).",
                                },
                            },
                            Label("Thư mục sao lưu"),
                            new DockPanel
                            {
                                Children =
                                {
                                    new StackPanel
                                    {
                                        // The button stack is docked right and comes before the
                                        // text box, because a DockPanel stretches its last child
                                        // over the remaining space; with the text box last, it
                                        // takes the width left over by the buttons.
                                        [DockPanel.DockProperty] = Dock.Right,
                                        Orientation = Orientation.Horizontal,
                                        Spacing = 8,
                                        Margin = new Thickness(8, 0, 0, 0),
                                        Children =
                                        {
                                            CommandButton("Đổi…", "PickBackupDirCommand"),
                                            CommandButton("Mở", "OpenBackupDirCommand"),
                                        },
                                    },
                                    new TextBox
                                    {
                                        [!TextBox.TextProperty] = new Binding("BackupDir"),
                                        IsReadOnly = true,
                                    },
                                },
                            },
                            new CheckBox
                            {
                                Content = "Tự sao lưu mỗi ngày (khi mở / khoá / thoát app), giữ 15 bản gần nhất",
                                [!CheckBox.IsCheckedProperty] = new Binding("AutoBackup"),
                            },
                            new TextBlock
                            {
                                Classes = { "muted" },
                                [!TextBlock.TextProperty] = new Binding("LastBackup"),
                            },
                            new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing = 8,
                                Children =
                                {
                                    CommandButton("Sao lưu ngay", "BackupNowCommand", "primary"),
                                    CommandButton("Sao lưu ra file…", "BackupAsCommand"),
                                },
                            },
                            new TextBlock
                            {
                                Classes = { "h2" },
                                Text = "Khôi phục",
                                Margin = new Thickness(0, 14, 0, 0),
                            },
                            Muted("Khôi phục được cả bản sao lưu từ app Sổ Riêng trên điện thoại. Mật khẩu file = mật khẩu chính của máy/điện thoại lúc tạo file.", wrap: true),
                            new DockPanel
                            {
                                Children =
                                {
                                    DockedButton("Chọn file và khôi phục…", "RestoreCommand", "danger"),
                                    new TextBox
                                    {
                                        [!TextBox.TextProperty] = new Binding("RestorePassword"),
                                        PasswordChar = '●',
                                        Watermark = "Mật khẩu của file sao lưu",
                                    },
                                },
                            },
                        },
                    },
                },
            };
        }

        /// <summary>
        /// Export buttons, the import button with its template buttons, and a result card. The
        /// card's visibility is bound to ImportResult through StringConverters.IsNotNullOrEmpty, so
        /// it stays hidden until ImportResult holds some text.
        /// </summary>
        private TabItem BuildCsvTab()
        {
            // The buttons sit in wrap panels, each with an 8 pixel right and bottom margin, so
            // they flow onto new rows with even gaps when the width is narrow.
            return new TabItem
            {
                Header = "CSV",
                Content = new ScrollViewer
                {
                    Content = new StackPanel
                    {
                        Spacing = 10,
                        Margin = new Thickness(0, 8, 0, 8),
                        MaxWidth = 760,
                        HorizontalAlignment = HorizontalAlignment.Left,
                        Children =
                        {
                            Muted("Chuyển dữ liệu với điện thoại hoặc Excel. Cùng định dạng với app Sổ Riêng trên điện thoại. File CSV KHÔNG mã hoá.", wrap: true),
                            Heading("Xuất"),
                            new WrapPanel
                            {
                                Children =
                                {
                                    CommandButton("Sản phẩm", "ExportProductsCommand", margin: new Thickness(0, 0, 8, 8)),
                                    CommandButton("Phiếu nhập / xuất", "ExportVouchersCommand", margin: new Thickness(0, 0, 8, 8)),
                                    CommandButton("Chi phí", "ExportExpensesCommand", margin: new Thickness(0, 0, 8, 8)),
                                },
                            },
                            Heading("Nhập"),
                            Muted("Tự nhận loại file. Nhập lại cùng 1 file không bị nhân đôi (trùng số phiếu thì bỏ qua). Nên nhập sản phẩm trước, phiếu sau.", wrap: true),
                            new WrapPanel
                            {
                                Children =
                                {
                                    CommandButton("Chọn file CSV để nhập…", "ImportCsvCommand", "primary", new Thickness(0, 0, 8, 8)),
                                    CommandButton("File mẫu sản phẩm", "TemplateProductsCommand", margin: new Thickness(0, 0, 8, 8)),
                                    CommandButton("File mẫu phiếu", "TemplateVouchersCommand", margin: new Thickness(0, 0, 8, 8)),
                                    CommandButton("File mẫu chi phí", "TemplateExpensesCommand", margin: new Thickness(0, 0, 8, 8)),
                                },
                            },
                            new Border
                            {
                                Classes = { "card" },
                                [!IsVisibleProperty] = new Binding("ImportResult") { Converter = StringConverters.IsNotNullOrEmpty },
                                Child = new SelectableTextBlock
                                {
                                    [!SelectableTextBlock.TextProperty] = new Binding("ImportResult"),
                                    TextWrapping = TextWrapping.Wrap,
                                },
                            },
                        },
                    },
                },
            };
        }

        /// <summary>
        /// Three masked password boxes and a change button in a fixed 360 pixel column with no
        /// scroll viewer. The minimum length and the matching of the two new entries appear only as
        /// caption text; this view does no checking.
        /// </summary>
        private TabItem BuildPasswordTab()
        {
            return new TabItem
            {
                Header = "Mật khẩu",
                Content = new StackPanel
                {
                    Spacing = 8,
                    Margin = new Thickness(0, 8, 0, 8),
                    Width = 360,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Children =
                    {
                        Muted("Quên mật khẩu thì KHÔNG lấy lại được dữ liệu (kể cả người bán). Hãy ghi lại ở nơi an toàn.", wrap: true),
                        Label("Mật khẩu hiện tại"),
                        BoundTextBox("OldPassword", password: true),
                        Label("Mật khẩu mới (tối thiểu 4 ký tự)"),
                        BoundTextBox("NewPassword", password: true),
                        Label("Nhập lại mật khẩu mới"),
                        BoundTextBox("NewPassword2", password: true),
                        CommandButton("Đổi mật khẩu", "ChangePasswordCommand", "primary", new Thickness(0, 6, 0, 0)),
                    },
                },
            };
        }

        /// <summary>
        /// Builds the about tab: icon, bound version text, a description, the optional guide
        /// button, the data folder row and a footer logo. Both images are loaded from assets at the
        /// moment the view is constructed.
        /// </summary>
        private TabItem BuildAboutTab()
        {
            // The visibility binding is set after creation because CommandButton has no parameter
            // for it. The button stays hidden unless HasYoutube is true.
            var guideButton = CommandButton("Xem video hướng dẫn", "OpenYoutubeCommand");
            // The ! indexer creates a binding on IsVisible, so the button's visibility tracks
            // HasYoutube from then on.
            guideButton[!IsVisibleProperty] = new Binding("HasYoutube");

            // Unlike the other tabs, this one has no scroll viewer, and it uses a 16 pixel top and
            // bottom margin.
            return new TabItem
            {
                Header = "Giới thiệu",
                Content = new StackPanel
                {
                    Spacing = 10,
                    Margin = new Thickness(0, 16, 0, 16),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Children =
                    {
                        new Image
                        {
                            // Loaded synchronously during construction, so any failure to open or
                            // decode this asset surfaces when the view is created rather than when
                            // the tab is opened.
                            Source = LoadAsset("icon.png"),
                            Width = 72,
                            Height = 72,
                            HorizontalAlignment = HorizontalAlignment.Left,
                        },
                        new TextBlock
                        {
                            Classes = { "h2" },
                            [!TextBlock.TextProperty] = new Binding("VersionText"),
                        },
                        new TextBlock
                        {
                            TextWrapping = TextWrapping.Wrap,
                            MaxWidth = 600,
                            Text = "Sổ tay bán hàng offline: kho, phiếu nhập/xuất, serial, công nợ. Dữ liệu mã hoá, chỉ nằm trên máy này.",
                        },
                        guideButton,
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 8,
                            Children =
                            {
                                new TextBlock
                                {
                                    // DataDirText is shown in a SelectableTextBlock so the path can
                                    // be copied, and the Mở button opens it.
                                    Classes = { "muted" },
                                    Text = "Thư mục dữ liệu:",
                                    VerticalAlignment = VerticalAlignment.Center,
                                },
                                new SelectableTextBlock
                                {
                                    [!SelectableTextBlock.TextProperty] = new Binding("DataDirText"),
                                    VerticalAlignment = VerticalAlignment.Center,
                                },
                                CommandButton("Mở", "OpenDataDirCommand"),
                            },
                        },
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 10,
                            Margin = new Thickness(0, 24, 0, 0),
                            Children =
                            {
                                new Image
                                {
                                    // Loaded the same way as the icon, with only the height fixed,
                                    // so the width follows the image's aspect ratio.
                                    Source = LoadAsset("dd_logo.png"),
                                    Height = 40,
                                },
                                new TextBlock
                                {
                                    Text = "Example Studio",
                                    FontWeight = FontWeight.Bold,
                                    VerticalAlignment = VerticalAlignment.Center,
                                },
                            },
                        },
                    },
                },
            };
        }

        /// <summary>
        /// Caption for a form field, using the "label" style class; every field caption in this
        /// view goes through it.
        /// </summary>
        private static TextBlock Label(string text) =>
            new TextBlock { Classes = { "label" }, Text = text };

        /// <summary>
        /// Section heading with the "h2" class, the same class the restore heading sets directly.
        /// </summary>
        private static TextBlock Heading(string text) =>
            new TextBlock { Classes = { "h2" }, Text = text };

        /// <summary>
        /// Note text with the "muted" class. Wrapping is off by default, so short notes stay on one
        /// line; long notes pass wrap: true, or they would run past the width of their panel.
        /// </summary>
        private static TextBlock Muted(string text, bool wrap = false) =>
            new TextBlock
            {
                Classes = { "muted" },
                TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
                Text = text,
            };

        /// <summary>
        /// Returns a text box whose Text is bound to the given path; password: true only changes
        /// how the text is drawn.
        /// </summary>
        private static TextBox BoundTextBox(string path, bool password = false)
        {
            // The ! indexer binds with the property's default mode, which for TextBox.Text is
            // two-way, so typing writes back to the bound property.
            var box = new TextBox { [!TextBox.TextProperty] = new Binding(path) };
            // Only the display is masked; the bound property still receives the typed text
            // unchanged.
            if (password)
                box.PasswordChar = '●';
            return box;
        }

        /// <summary>
        /// Makes a button whose Command is bound by name to the DataContext. The style class and
        /// margin are optional: null leaves the default look, and e.g. "primary" with Thickness(0,
        /// 8, 0, 0) adds that class and an 8 pixel top gap.
        /// </summary>
        private static Button CommandButton(string content, string command, string? styleClass = null, Thickness? margin = null)
        {
            // The command string is used as a binding path, so "SaveShopCommand" must name a
            // property on the DataContext for the button to have a command.
            var button = new Button
            {
                Content = content,
                [!Button.CommandProperty] = new Binding(command),
            };
            // Only a single extra class can be added through this parameter.
            if (styleClass != null)
                button.Classes.Add(styleClass);
            // Without a margin argument, the button keeps its default margin rather than getting a
            // zero margin.
            if (margin.HasValue)
                button.Margin = margin.Value;
            return button;
        }

        /// <summary>
        /// Button for the right end of an input row, used for the key and restore rows. It must be
        /// added to the DockPanel before the text box so the box fills the rest of the row.
        /// </summary>
        private static Button DockedButton(string content, string command, string styleClass)
        {
            // The 8 pixel left margin leaves a gap between the stretched text box and the button.
            var button = CommandButton(content, command, styleClass, new Thickness(8, 0, 0, 0));
            // Sets the same attached Dock property that other controls here set with the
            // [DockPanel.DockProperty] initializer.
            DockPanel.SetDock(button, Dock.Right);
            return button;
        }

        private static Bitmap LoadAsset(string fileName)
        {
            // The using declaration disposes the stream when the method returns, after the Bitmap
            // has been created from it.
            using var stream = AssetLoader.Open(new Uri("avares://SoRieng/Assets/" + fileName));
            return new Bitmap(stream);
        }

        /// <summary>
        /// Item template for the bank picker; the ?. gives a null item an empty line instead of an
        /// exception.
        /// </summary>
        private static Control BuildBankItem(SoRieng.Core.IO.VietQr.Bank bank) =>
            new TextBlock { Text = bank?.Name };
    }
}
