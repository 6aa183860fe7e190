/*
 * Builds the QR label print job for one product: a chosen number of product labels, plus
 * optionally one label per serial in stock. Label size and footer are loaded from repository
 * settings on open and saved on each print, so the last values become the next defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SoRieng.Core.Data;
using SoRieng.Desktop.Services;

namespace SoRieng.Desktop.ViewModels;

/// <summary>In tem QR cho 1 mã hàng: N tem sản phẩm (copies) + tem theo từng serial còn trong kho.</summary>
public sealed partial class LabelPrintViewModel : DialogViewModel
{
    private readonly Product _p;
    private readonly List<string> _serials;
    private const string KeyW = "label_width_mm", KeyH = "label_height_mm", KeyFooter = "label_footer";

    public override string Title => "In tem QR · " + _p.Model;
    public override double Width => 440;

    [ObservableProperty] private string _copies = "1";
    [ObservableProperty] private bool _withSerials;
    [ObservableProperty] private string _widthMm, _heightMm, _footer;
    public bool HasSerials => _serials.Count > 0;
    public string SerialText => $"Thêm 1 tem cho mỗi SN đang trong kho ({_serials.Count} SN)";

    public LabelPrintViewModel(Product p)
    {
        _p = p;
        var r = AppState.Repo;
        // Serials are fetched only for serial-tracked products; otherwise the empty list keeps
        // HasSerials false and adds no serial labels.
        _serials = p.TrackSerial ? r.SerialsInStock(p.Id) : new List<string>();
        _widthMm = r.Setting(KeyW) ?? "50"; _heightMm = r.Setting(KeyH) ?? "30"; _footer = r.Setting(KeyFooter) ?? "Sổ Riêng";
    }

    [RelayCommand]
    private async Task Print()
    {
        // Both sizes must parse as whole millimetres, e.g. 15 x 30 is rejected for width below 20,
        // and nothing is saved.
        if (!int.TryParse(WidthMm, out var w) || !int.TryParse(HeightMm, out var h) || w < 20 || w > 200 || h < 10 || h > 200)
        { await Ui.Info("Khổ tem phải từ 20–200 mm (rộng) và 10–200 mm (cao)."); return; }
        // Unparsable or negative copies fall back to 1, but 0 is kept so only serial labels print.
        if (!int.TryParse(Copies, out var n) || n < 0) n = 1;
        var r = AppState.Repo;
        r.PutSetting(KeyW, w.ToString()); r.PutSetting(KeyH, h.ToString()); r.PutSetting(KeyFooter, Footer.Trim());

        // Product labels are capped at 500, e.g. copies 800 yields 500.
        var labels = Enumerable.Repeat(new Services.Label(Pdf.ProductQr + _p.Sku, _p.Model, _p.Sku, _p.Name), Math.Min(n, 500)).ToList();
        if (WithSerials) labels.AddRange(_serials.Select(s => new Services.Label(Pdf.SerialQr + s, _p.Model, "SN: " + s, _p.Sku)));
        // With 0 copies and no serial labels nothing prints and the dialog stays open.
        if (labels.Count == 0) return;
        await Printing.Labels(labels, w, h, Footer.Trim(), "Tem_" + _p.Sku + ".pdf");
        Close(null);
    }

    [RelayCommand]
    private void Cancel() => Close();
}
