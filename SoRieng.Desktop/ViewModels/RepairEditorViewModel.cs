/*
 * Backs the dialog for receiving a device for warranty or outside repair. The constructor copies a
 * Repair record and an optional row into editable observable fields, formatting dates, amounts and
 * the status label. The serial check reads the serial's stock moves, writes a sale and warranty
 * summary, and can prefill product, customer and warranty flag. Save builds a copy of the record
 * from the fields, requires a serial, product or device name, and closes with the saved id only
 * when the repository call succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SoRieng.Core.Data;
using SoRieng.Core.IO;
using SoRieng.Core.Util;
using SoRieng.Desktop.Services;

namespace SoRieng.Desktop.ViewModels;

/// <summary>Nhận máy bảo hành hoặc sửa chữa ngoài.</summary>
public sealed partial class RepairEditorViewModel : DialogViewModel
{
    private readonly Repair _r;

    public override string Title => _r.Id == 0 ? "Nhận máy bảo hành / sửa chữa" : "Phiếu " + _r.Code;
    public override double Width => 640;
    public IReadOnlyList<NamedId> Products { get; }

    [ObservableProperty] private string _code;
    [ObservableProperty] private DateTime? _receivedDate;
    [ObservableProperty] private string _serial;
    [ObservableProperty] private NamedId? _product;
    [ObservableProperty] private string _deviceName;
    [ObservableProperty] private string _partnerName;
    [ObservableProperty] private string _partnerPhone;
    [ObservableProperty] private string _issue;
    [ObservableProperty] private string _diagnosis;
    [ObservableProperty] private string _status;
    [ObservableProperty] private bool _inWarranty;
    [ObservableProperty] private string _costText;
    [ObservableProperty] private string _chargeText;
    [ObservableProperty] private DateTime? _returnedDate;
    [ObservableProperty] private string _note;
    [ObservableProperty] private string _serialInfo = "";

    /// <summary>Tên nhãn trạng thái để chọn combobox.</summary>
    public IReadOnlyList<string> Statuses { get; } = RepairStatus.All.Select(RepairStatus.Label).ToList();

    public RepairEditorViewModel(Repair r, RepairRow? row)
    {
        _r = r;
        // The first entry has a null Id, so a repair whose ProductId matches no catalog product
        // still selects an item.
        Products =
        [
            new NamedId(null, "(không có trong danh mục)"),
            .. AppState.Repo.Products().Select(p => new NamedId(p.Id, p.Model + " · " + p.Name)),
        ];
        _code = r.Code;
        // A zero ReceivedDate marks a new record, so the date defaults to now.
        _receivedDate = Clock.ToLocal(r.ReceivedDate == 0 ? Clock.Now : r.ReceivedDate);
        _serial = r.Serial;
        _product = Products.FirstOrDefault(p => p.Id == r.ProductId) ?? Products[0];
        _deviceName = r.DeviceName;
        _partnerName = row?.PartnerName ?? "";
        _partnerPhone = row?.PartnerPhone ?? "";
        _issue = r.Issue;
        _diagnosis = r.Diagnosis;
        _status = RepairStatus.Label(r.Status);
        _inWarranty = r.InWarranty;
        // Zero or negative amounts show as an empty box rather than "0".
        _costText = r.Cost > 0 ? Fmt.Num(r.Cost) : "";
        _chargeText = r.Charge > 0 ? Fmt.Num(r.Charge) : "";
        _returnedDate = r.ReturnedDate is long d ? Clock.ToLocal(d) : null;
        _note = r.Note;
        // Existing records with a serial only show the summary; stored product, customer and
        // warranty flag are not overwritten.
        if (r.Id != 0 && r.Serial.Length > 0)
        {
            Describe(fill: false);
        }
    }

    [RelayCommand]
    private void CheckSerial() => Describe(fill: true);

    /// <summary>
    /// With fill false only SerialInfo changes; with fill true the lookup result is also copied
    /// into the editable fields.
    /// </summary>
    private void Describe(bool fill)
    {
        var found = AppState.Repo.SerialMoves(Serial.Trim());
        if (found is null)
        {
            SerialInfo = Serial.Trim().Length == 0 ? "" : "Không tìm thấy SN này trong phiếu nào.";
            return;
        }

        var (sn, moves) = found.Value;
        var p = AppState.Repo.ProductById(sn.ProductId);
        // Without a known product no warranty end is computed, and the summary says there is no
        // warranty term.
        var end = p is null ? null : Warranty.End(moves, p.WarrantyMonths);
        // Still in warranty while the end time is at or after now.
        var inWarranty = end is long e && e >= Clock.Now;
        // The first move of type OUT is taken as the sale.
        var sold = moves.FirstOrDefault(m => m.Type == "OUT");
        SerialInfo = (p is null ? "" : p.Model + " · " + p.Name)
                     + (sold is null ? "\nChưa bán ra" : $"\nBán {Fmt.Date(sold.Date)} ({sold.Code}) cho {sold.PartnerName ?? "khách lẻ"}")
                     + (end is long x ? "\nHạn bảo hành " + Fmt.Date(x) + " · " + (inWarranty ? "CÒN bảo hành" : "HẾT bảo hành") : "\nKhông có thời hạn bảo hành");
        if (fill)
        {
            Product = Products.FirstOrDefault(q => q.Id == sn.ProductId) ?? Product;
            // Customer details are filled only when the name box is blank, so a typed name is
            // kept.
            if (sold is not null && PartnerName.Length == 0)
            {
                PartnerName = sold.PartnerName ?? "";
                PartnerPhone = sold.PartnerPhone ?? "";
            }
            InWarranty = inWarranty;
        }
    }

    [RelayCommand]
    private async Task Save()
    {
        // Edits go to a copy, so _r stays unchanged when validation or saving fails.
        var x = _r.Copy();
        x.Code = Code;
        x.ReceivedDate = Periods.ToMillis(ReceivedDate, _r.ReceivedDate);
        x.Serial = Serial;
        x.ProductId = Product?.Id;
        x.DeviceName = DeviceName.Trim();
        x.Issue = Issue.Trim();
        x.Diagnosis = Diagnosis.Trim();
        // Maps the chosen label back to its status code; a label that matches none saves as
        // RECEIVED.
        x.Status = RepairStatus.All.FirstOrDefault(s => RepairStatus.Label(s) == Status) ?? "RECEIVED";
        x.InWarranty = InWarranty;
        // Empty or unparseable amounts are saved as 0.
        x.Cost = Csv.ParseLong(CostText) ?? 0;
        x.Charge = Csv.ParseLong(ChargeText) ?? 0;
        // Clearing the returned date stores null.
        x.ReturnedDate = ReturnedDate is DateTime rd ? Periods.ToMillis(rd, _r.ReturnedDate ?? 0) : null;
        x.Note = Note.Trim();

        if (x.ProductId is null && x.DeviceName.Length == 0 && x.Serial.Trim().Length == 0)
        {
            await Ui.Info("Nhập SN, chọn mã hàng hoặc ghi tên thiết bị.");
            return;
        }
        // The id is set inside the lambda, and the dialog closes only when Ui.Run reports success.
        long id = 0;
        if (await Ui.Run(() => id = AppState.Repo.SaveRepair(x, PartnerName, PartnerPhone)))
        {
            Close(id);
        }
    }

    [RelayCommand]
    private void Cancel() => Close(null);

    /// <summary>Báo máy xong thì mặc định chốt ngày trả.</summary>
    partial void OnStatusChanged(string value)
    {
        // An already set returned date is kept; only an empty one gets today.
        if (ReturnedDate is null && value == RepairStatus.Label("RETURNED"))
        {
            ReturnedDate = DateTime.Today;
        }
    }
}
