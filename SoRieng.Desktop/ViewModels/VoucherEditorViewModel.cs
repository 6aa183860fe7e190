/*
 * Backs a dialog that edits one voucher of any type. Its input is a VoucherInput that the
 * repository loads or derives, or that OpenNew creates. The constructor caches lookup lists,
 * copies the input into bindable fields and rebuilds each line as an EditLine. Changes to a line,
 * and to the discount, fee and paid-full fields, all run Recalc, which refreshes the computed
 * totals at the end. SearchEnter, the search picker and PickSerials add lines or extend existing
 * ones. Save turns the fields back into a VoucherInput through BuildInput, hands it to the
 * repository and closes with the new id.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SoRieng.Core.Data;
using SoRieng.Core.IO;
using SoRieng.Core.Util;
using SoRieng.Desktop.Services;

namespace SoRieng.Desktop.ViewModels;

/// <summary>
/// Soạn một chứng từ: IN / OUT / USE / QUOTE / RET_*
/// </summary>
public sealed partial class VoucherEditorViewModel : DialogViewModel
{
    private readonly Repo _repo = AppState.Repo;
    /// <summary>
    /// Zero means a voucher not yet saved; IsNew, IsExisting, Title and the payment and print flags
    /// all branch on it.
    /// </summary>
    private readonly long _id;
    private readonly long? _refId;
    private readonly string _status;
    /// <summary>
    /// Kept so PickedDate can hand back the exact original timestamp when the user leaves the day
    /// unchanged.
    /// </summary>
    private readonly long _origDate;

    public string Type { get; }
    public TypeUi Ui { get; }
    public override string Title => (_id == 0 ? "Tạo " : "Sửa ") + Ui.Title.ToLowerInvariant() + (_id == 0 ? "" : " " + Code);
    public override double Width => 1060;

    public bool IsNew => _id == 0;
    public bool IsExisting => _id != 0;
    public bool HasPartner => Ui.PartnerLabel != null;
    /// <summary>
    /// Only new vouchers whose type has a PaidLabel offer an up-front payment; BuildInput sends
    /// PaidNow as null otherwise.
    /// </summary>
    public bool ShowPaidNow => IsNew && Ui.PaidLabel != null;
    public bool ShowPayments => IsExisting && VoucherType.HasPayment(Type);
    public bool IsQuote => Type == "QUOTE" && IsExisting;
    public bool IsSale => Type == "OUT" && IsExisting;
    /// <summary>
    /// Printing goes through PrintPdf by _id, so it is offered only for saved quotes and sales.
    /// </summary>
    public bool CanPrint => IsQuote || IsSale;
    public bool ShowProfit => Type is "OUT" or "QUOTE";

    public IReadOnlyList<string> PartnerNames { get; }
    /// <summary>
    /// BuildInput maps "Chuyển khoản" to BANK and any other value to CASH, so these labels must
    /// match the text compared there.
    /// </summary>
    public IReadOnlyList<string> PayMethods { get; } = new[] { "Tiền mặt", "Chuyển khoản" };
    public IReadOnlyList<Product> AllProducts { get; }
    public IReadOnlyList<NamedId> Projects { get; }
    public IReadOnlyList<NamedId> Reasons { get; }
    public ObservableCollection<EditLine> Lines { get; } = new();

    [ObservableProperty] private string _code = "";
    [ObservableProperty] private DateTime? _date;
    [ObservableProperty] private string _partnerName = "";
    [ObservableProperty] private string _partnerPhone = "";
    [ObservableProperty] private NamedId _project;
    [ObservableProperty] private NamedId _reason;
    [ObservableProperty] private string _discountText = "";
    [ObservableProperty] private string _shippingText = "";
    [ObservableProperty] private string _otherFeeText = "";
    [ObservableProperty] private string _note = "";
    [ObservableProperty] private string _paidNowText = "";
    [ObservableProperty] private string _payMethod = "Tiền mặt";
    /// <summary>
    /// Starts ticked, so Recalc keeps PaidNowText equal to Net until the user unticks it.
    /// </summary>
    [ObservableProperty] private bool _paidFull = true;
    [ObservableProperty] private string _search = "";
    /// <summary>
    /// Setting this adds the product at once and then resets it to null; see OnSearchPickChanged.
    /// </summary>
    [ObservableProperty] private Product? _searchPick;
    [ObservableProperty] private EditLine? _selectedLine;
    [ObservableProperty] private string _error = "";
    [ObservableProperty] private IReadOnlyList<Payment> _payments = Array.Empty<Payment>();
    [ObservableProperty] private string _paymentSummary = "";

    internal VoucherEditorViewModel(VoucherInput input)
    {
        _id = input.Id;
        _refId = input.RefVoucherId;
        _status = input.Status;
        _origDate = input.Date;
        Type = input.Type;
        Ui = TypeUi.For(Type);

        PartnerNames = _repo.Partners().Select(p => p.Name).ToList();
        AllProducts = _repo.Products().Where(p => !p.Archived).ToList();
        // Index 0 of both lists is a "(không)" entry with a null Id, used as the fallback
        // selection.
        var projects = new List<NamedId> { new(null, "(không)") };
        projects.AddRange(_repo.Projects().Select(p => new NamedId(p.Id, p.Name)));
        Projects = projects;
        var reasons = new List<NamedId> { new(null, "(không)") };
        reasons.AddRange(_repo.ExpenseCategories().Select(c => new NamedId(c.Id, c.Name)));
        Reasons = reasons;

        // Backing fields are assigned directly, so the generated change handlers (partner phone
        // lookup, Recalc) do not fire while loading.
        _code = input.Code;
        _date = Clock.ToLocal(input.Date);
        _partnerName = input.PartnerName;
        _partnerPhone = input.PartnerPhone;
        _project = Projects.FirstOrDefault(p => p.Id == input.ProjectId) ?? Projects[0];
        // The Id != null guard keeps a null ReasonId from matching the placeholder before the USE
        // default, the "Hàng mẫu, test" category if present, is tried.
        _reason = Reasons.FirstOrDefault(p => p.Id != null && p.Id == input.ReasonId)
                  ?? (Type == "USE" ? Reasons.FirstOrDefault(r => r.Name == "Hàng mẫu, test") : null)
                  ?? Reasons[0];
        // Zero amounts start as empty boxes rather than formatted zeros.
        _discountText = input.Discount == 0 ? "" : Fmt.Num(input.Discount);
        _shippingText = input.ShippingFee == 0 ? "" : Fmt.Num(input.ShippingFee);
        _otherFeeText = input.OtherFee == 0 ? "" : Fmt.Num(input.OtherFee);
        _note = input.Note;

        foreach (var l in input.Lines)
        {
            // Lines whose product id no longer resolves are dropped from the editor, and a later
            // save sends only the remaining lines.
            var p = _repo.ProductById(l.ProductId);
            if (p != null) AddLine(p, l.Qty, l.UnitPrice, l.SerialList, l.Note);
        }
        // Subscribed only after the loaded lines are added, so loading does not recalculate once
        // per line; one Recalc then computes the loaded figures.
        Lines.CollectionChanged += (_, _) => Recalc();
        Recalc();
        LoadPayments();
    }

    /// <summary>
    /// A new voucher gets id 0, the current time and the optional project; everything else starts
    /// from VoucherInput defaults.
    /// </summary>
    public static async Task OpenNew(string type, long? projectId = null) =>
        await Services.Ui.ShowDialog(new VoucherEditorViewModel(new VoucherInput { Type = type, Date = Clock.Now, ProjectId = projectId }));

    public static async Task OpenExisting(long id)
    {
        // When the repository returns null, no dialog opens.
        var input = AppState.Repo.LoadVoucherInput(id);
        if (input != null) await Services.Ui.ShowDialog(new VoucherEditorViewModel(input));
    }

    public static async Task OpenDerived(long fromId, string newType)
    {
        var input = AppState.Repo.DeriveVoucherInput(fromId, newType);
        if (input != null) await Services.Ui.ShowDialog(new VoucherEditorViewModel(input));
    }

    private void AddLine(Product p, int qty, long price, IEnumerable<string> serials, string note = "")
    {
        // Each line receives the product's stock (queried with this voucher's id), its average
        // cost and the type's stock-check flag. Its PropertyChanged then triggers Recalc, so
        // editing quantity or price refreshes the totals.
        var l = new EditLine(p, _repo.Stock(p.Id, _id), _repo.AvgCost(p.Id), Ui.StockCheck, qty, price, serials, note);
        l.PropertyChanged += (_, _) => Recalc();
        Lines.Add(l);
    }

    /// <summary>
    /// The computed properties below are not stored, so each change must be announced here. While
    /// PaidFull is ticked, PaidNowText is overwritten with Net: for example, Amount 1,000,000 minus
    /// discount 100,000 gives "900,000"-style text, or an empty box when Net is 0.
    /// </summary>
    private void Recalc()
    {
        OnPropertyChanged(nameof(Amount));
        OnPropertyChanged(nameof(AmountText));
        OnPropertyChanged(nameof(Net));
        OnPropertyChanged(nameof(NetText));
        OnPropertyChanged(nameof(ProfitText));
        OnPropertyChanged(nameof(ShortWarning));
        if (PaidFull) PaidNowText = Net == 0 ? "" : Fmt.Num(Net);
    }

    partial void OnPartnerNameChanged(string value)
    {
        // The phone is auto-filled only while the phone box is empty, so a typed phone is never
        // replaced.
        if (PartnerPhone.Length == 0)
        {
            var partner = _repo.PartnerByName(value.Trim());
            if (partner != null) PartnerPhone = partner.Phone;
        }
    }

    partial void OnDiscountTextChanged(string value) => Recalc();
    partial void OnShippingTextChanged(string value) => Recalc();
    partial void OnOtherFeeTextChanged(string value) => Recalc();
    partial void OnPaidFullChanged(bool value) => Recalc();

    // ---------- items ----------
    private void AddProduct(Product p, string? serial = null)
    {
        // A product already on the voucher is merged into its line rather than duplicated. A
        // serial is appended to the " | "-joined serial text; otherwise the quantity rises by one,
        // e.g. 2 becomes "3".
        var existing = Lines.FirstOrDefault(l => l.Product.Id == p.Id);
        if (existing != null)
        {
            if (serial != null)
                existing.SerialsText = string.Join(" | ", existing.Serials.Append(serial));
            else
                existing.QtyText = (existing.Qty + 1).ToString();
            SelectedLine = existing;
            return;
        }
        // A new line starts at quantity 1 with the type's default price, and the selection moves
        // to it as the last row.
        AddLine(p, 1, TypeUi.DefaultPrice(_repo, Type, p), serial != null ? new[] { serial } : Array.Empty<string>());
        SelectedLine = Lines[^1];
    }

    [RelayCommand]
    private async Task SearchEnter()
    {
        var q = Search.Trim();
        if (q.Length == 0) return;

        var byScan = _repo.FindByScan(q);
        if (byScan != null)
        {
            var sn = _repo.SerialFind(q);
            // A scan counts as a serial only when SerialFind points to the same product and the
            // text differs from that product's SKU and model, ignoring case. Scanning a SKU
            // therefore just raises the quantity.
            bool isSerial = sn != null && sn.ProductId == byScan.Id
                && !string.Equals(byScan.Sku, q, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(byScan.Model, q, StringComparison.OrdinalIgnoreCase);
            AddProduct(byScan, isSerial ? q : null);
            Search = "";
            return;
        }
        // As a fallback, text match over non-archived products runs. Exactly one hit is added;
        // several hits leave the search text for the user to narrow.
        var matches = AllProducts.Where(x => Text.Matches(q, x.Sku, x.Model, x.Name)).ToList();
        if (matches.Count == 1) { AddProduct(matches[0]); Search = ""; return; }
        // With no hits on an IN or QUOTE voucher, the user may create a product prefilled with the
        // query. It is added only if the editor returns a long id that then loads.
        if (matches.Count == 0 && Type is "IN" or "QUOTE")
            if (await Services.Ui.Confirm($"Chưa có sản phẩm \"{q}\". Tạo sản phẩm mới?", "Tạo mới"))
                if (await Services.Ui.ShowDialog(new ProductEditorViewModel(null, q)) is long pid)
                    if (_repo.ProductById(pid) is { } created) { AddProduct(created); Search = ""; }
    }

    [RelayCommand]
    private void RemoveLine(EditLine? line) { if (line != null) Lines.Remove(line); }

    [RelayCommand]
    private async Task PickSerials(EditLine? line)
    {
        // Candidates come from serials in stock or serials sold, per the type's SerialSource; any
        // other source gives an empty list. Cancelling the picker leaves the line's serials
        // unchanged.
        if (line == null || !line.CanSerial) return;
        var available = Ui.SerialSource switch
        {
            SerialSource.Stock => _repo.SerialsInStock(line.Product.Id, _id),
            SerialSource.Sold => _repo.SerialsSold(line.Product.Id, _id),
            _ => new List<string>()
        };
        if (await Services.Ui.ShowDialog(new SerialPickerViewModel(line.Product.Model, available, line.Serials)) is List<string> picked)
            line.SerialsText = string.Join(" | ", picked);
    }

    // ---------- save ----------
    partial void OnSearchPickChanged(Product? value)
    {
        // Resetting SearchPick to null re-enters this handler, which stops here.
        if (value == null) return;
        AddProduct(value);
        SearchPick = null;
        Search = "";
    }

    /// <summary>
    /// Fees, discount and reason are sent only when the type's Ui enables them, otherwise as 0 or
    /// null, so values typed in hidden boxes are not saved.
    /// </summary>
    private VoucherInput BuildInput() => new()
    {
        Id = _id,
        Code = Code,
        Type = Type,
        Date = PickedDate(),
        PartnerName = PartnerName,
        PartnerPhone = PartnerPhone,
        ShippingFee = Ui.Fees ? Csv.ParseLong(ShippingText) ?? 0 : 0,
        OtherFee = Ui.Fees ? Csv.ParseLong(OtherFeeText) ?? 0 : 0,
        Note = Note,
        Lines = Lines.Select(l => l.ToInput()).ToList(),
        ProjectId = Project?.Id,
        Discount = Ui.Discount ? Discount : 0,
        Status = _status ?? "",
        RefVoucherId = _refId,
        ReasonId = Ui.Reason ? Reason?.Id : null,
        PaidNow = ShowPaidNow ? Csv.ParseLong(PaidNowText) ?? 0 : null,
        PayMethod = PayMethod == "Chuyển khoản" ? "BANK" : "CASH",
    };

    private long PickedDate()
    {
        // No date gives now, and the original day keeps the original timestamp. Today gets the
        // current time of day; any other day gets 09:00 local, e.g. picking yesterday yields
        // yesterday 09:00.
        if (Date is not { } d) return Clock.Now;
        if (d.Date == Clock.ToLocal(_origDate).Date) return _origDate;
        return Clock.FromLocal(d.Date + (d.Date == DateTime.Today ? DateTime.Now.TimeOfDay : TimeSpan.FromHours(9)));
    }

    [RelayCommand]
    private async Task Save()
    {
        Error = "";
        // ShortWarning lists lines above stock; saving then needs explicit confirmation and leaves
        // stock negative.
        if (ShortWarning.Length > 0 && !await Services.Ui.Confirm(ShortWarning + "\n\nVẫn lưu? (tồn kho sẽ âm, nên nhập bù sau)",
                "Vẫn lưu")) return;
        long newId = 0;
        // newId is set inside the lambda, and the dialog closes with it only if Run reports
        // success.
        if (await Services.Ui.Run(() => newId = _repo.SaveVoucher(BuildInput()))) Close(newId);
    }

    [RelayCommand] private void Cancel() => Close(null);

    [RelayCommand]
    private async Task Delete()
    {
        if (!await Services.Ui.Confirm($"Xoá phiếu {Code}? Tồn kho, công nợ và lịch sử SN sẽ tính lại.", "Xoá phiếu", true))
            return;
        if (await Services.Ui.Run(() => _repo.DeleteVoucher(_id))) Close();
    }

    // ---------- phái sinh ----------
    [RelayCommand]
    private async Task ToSale()
    {
        // The derived voucher is built from the stored record by _id, so unsaved edits here are
        // not carried over.
        Close();
        await OpenDerived(_id, "OUT");
    }

    [RelayCommand]
    private async Task ToReturn()
    {
        Close();
        await OpenDerived(_id, "RET_IN");
    }

    // ---------- thanh toán ----------
    private void LoadPayments()
    {
        // Payments and the summary come from the stored voucher row, so they show saved figures,
        // not unsaved edits.
        if (!ShowPayments) return;
        Payments = _repo.PaymentsOfVoucher(_id);
        var v = _repo.VoucherRow(_id);
        PaymentSummary = v == null ? "" :
            $"Phải thanh toán {Fmt.Money(v.Net)} · đã thanh toán {Fmt.Money(v.Paid)} · còn {Fmt.Money(v.Remaining)}";
    }

    [RelayCommand]
    private async Task AddPayment()
    {
        var v = _repo.VoucherRow(_id);
        if (v == null) return;
        // The list reloads only when the payment dialog returns a non-null result.
        if (await Services.Ui.ShowDialog(new PaymentViewModel(v)) != null) LoadPayments();
    }

    [RelayCommand]
    private async Task DeletePayment(Payment? p)
    {
        if (p == null || !await Services.Ui.Confirm(
                $"Xoá lần thanh toán {Fmt.Money(p.Amount)} ngày {Fmt.Date(p.Date)}?", "Xoá", true)) return;
        if (await Services.Ui.Run(() => _repo.DeletePayment(p.Id))) LoadPayments();
    }

    // ---------- in ----------
    [RelayCommand]
    private Task PrintPdf() => Printing.Invoice(_id);

    // ---------- tính ----------
    public long Amount => Lines.Sum(l => l.Total);
    public long Discount => Csv.ParseLong(DiscountText) ?? 0;
    public long Fees => (Csv.ParseLong(ShippingText) ?? 0) + (Csv.ParseLong(OtherFeeText) ?? 0);
    /// <summary>
    /// Fees stay out of Net but are subtracted in EstProfit. Example: Net 900,000, two non-service
    /// units at average cost 300,000 and shipping 50,000 give a profit of 250,000; service products
    /// add no cost.
    /// </summary>
    public long Net => Amount - Discount;
    public long EstProfit => Net - Lines.Sum(l => l.Product.IsService ? 0 : l.Qty * l.AvgCost) - Fees;
    public string AmountText => Fmt.Money(Amount);
    public string NetText => Fmt.Money(Net);
    public string ProfitText => Fmt.Money(EstProfit);
    /// <summary>
    /// One row per short line, giving model, stock and quantity; the string is empty when nothing
    /// is short, which Save checks.
    /// </summary>
    public string ShortWarning => string.Join("\n",
        Lines.Where(l => l.Short).Select(l => $"{l.Product.Model}: tồn {l.Stock}, xuất {l.Qty}"));
}
