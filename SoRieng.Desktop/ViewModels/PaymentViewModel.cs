/*
 * Records one payment against either a voucher or a partner and saves it. Each constructor fixes
 * the direction (receive or pay), the linked ids, the title and a prefilled amount and hint from
 * what is still owed. Save turns the editable fields into a Payment and stores it through
 * AppState.Repo. The dialog closes with the new id only when that succeeds, and Cancel closes it
 * with null.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SoRieng.Core.Data;
using SoRieng.Core.IO;
using SoRieng.Core.Util;
using SoRieng.Desktop.Services;

namespace SoRieng.Desktop.ViewModels;

/// <summary>
/// Thu / trả tiền, có chọn phương thức thanh toán. Mở được từ một phiếu cụ thể
/// hoặc từ một đối tác cụ thể.
/// </summary>
public sealed partial class PaymentViewModel : DialogViewModel
{
    /// <summary>
    /// Null when the dialog is opened from a partner. PartnerId comes from the voucher otherwise.
    /// </summary>
    private readonly long? _voucherId;
    private readonly long? _partnerId;
    private readonly string _type;

    [ObservableProperty] private string _amountText;

    public override string Title { get; }
    public override double Width => 440;
    public string Hint { get; }

    public IReadOnlyList<string> Methods { get; } =
        new[] { "Tiền mặt", "Chuyển khoản" };

    [ObservableProperty] private DateTime? _date = DateTime.Today;
    [ObservableProperty] private string _method = "Tiền mặt";
    [ObservableProperty] private string _note = "";

    public PaymentViewModel(VoucherRow row)
    {
        _voucherId = row.V.Id;
        _partnerId = row.V.PartnerId;
        // A positive DebtSign for the voucher type means money comes in, so the payment is
        // "RECEIVE". Zero or a negative sign gives "PAY".
        _type = VoucherType.DebtSign(row.V.Type) > 0 ? "RECEIVE" : "PAY";
        Title = (_type == "RECEIVE" ? "Thu tiền phiếu " : "Trả tiền phiếu ") + row.V.Code;
        // The amount is prefilled only when something remains. Otherwise the box starts empty.
        _amountText = row.Remaining > 0 ? Fmt.Num(row.Remaining) : "";
        Hint = "Còn lại " + Fmt.Money(row.Remaining);
    }

    public PaymentViewModel(PartnerRow p)
    {
        _partnerId = p.Partner.Id;
        // A zero balance counts as receiving. For a balance of -500 the direction is "PAY", the
        // amount text is 500 via Math.Abs, and the hint shows 500 owed by us.
        _type = p.Balance >= 0 ? "RECEIVE" : "PAY";
        Title = (_type == "RECEIVE" ? "Thu nợ – " : "Trả nợ – ") + p.Partner.Name;
        _amountText = p.Balance != 0 ? Fmt.Num(Math.Abs(p.Balance)) : "";
        Hint = p.Balance > 0 ? "Đang nợ mình " + Fmt.Money(p.Balance)
             : p.Balance < 0 ? "Mình đang nợ " + Fmt.Money(-p.Balance)
             : "Không còn nợ";
    }

    [RelayCommand]
    private async Task Save()
    {
        // A chosen date keeps that day but takes the current time of day. Text that fails to parse
        // becomes amount 0. Only the transfer label maps to "BANK".
        var payment = new Payment
        {
            Date = Date.HasValue
                ? Clock.FromLocal(Date.Value.Date + DateTime.Now.TimeOfDay)
                : Clock.Now,
            Type = _type,
            Amount = Csv.ParseLong(AmountText) ?? 0,
            PartnerId = _partnerId,
            VoucherId = _voucherId,
            Method = Method == "Chuyển khoản" ? "BANK" : "CASH",
            Note = Note.Trim(),
        };
        // The lambda assigns id, and Close(id) runs only when Ui.Run reports success.
        long id = 0;
        if (await Ui.Run(() => id = AppState.Repo.AddPayment(payment)))
            Close(id);
    }

    [RelayCommand]
    private void Cancel() => Close(null);
}
