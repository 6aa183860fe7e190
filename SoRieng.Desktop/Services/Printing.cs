using SoRieng.Core.Data;

namespace SoRieng.Desktop.Services;

public static class Printing
{
    // What leaves the shop: selling goods and the quote sent ahead of them.
    // An import / return / adjustment is an internal note, not a
    // customer-facing invoice.
    public static bool CanPrintInvoice(string type) => type is "OUT" or "QUOTE";

    // Export only — “gửi cho khách” is the point. The shop's own paper prints
    // via the OS dialog from the same file.
    public static async Task Invoice(long voucherId)
    {
        Repo repo = AppState.Repo;
        VoucherRow? row = repo.VoucherRow(voucherId);
        // An unknown voucher id returns without any message.
        if (row == null) return;
        if (!CanPrintInvoice(row.V.Type))
        {
            await Ui.Info("Chỉ in hoá đơn cho phiếu bán hàng hoặc báo giá.");
            return;
        }

        // A quote goes out as "Báo giá" — handing a customer an "Hoá đơn" for a
        // quote is how a shop ends up charging for goods it never sold.
        string suggested = (row.V.Type == "QUOTE" ? "BaoGia_" : "HoaDon_") + row.V.Code + ".pdf";
        string? path = await Ui.PickSaveFile("Lưu PDF", suggested, Ui.PdfType);
        // A null path means the save dialog was cancelled.
        if (path == null) return;

        // The PDF is opened only when Ui.Run reports success.
        if (!await Ui.Run(() =>
        {
            List<LineDetail> lines = repo.LineDetails(voucherId);
            // LineId must be unique per voucher, since ToDictionary throws on a duplicate key.
            // Lines without serials get an empty list.
            Dictionary<long, List<string>> serials = lines.ToDictionary(l => l.LineId, l => repo.SerialsOfLine(l.LineId));
            ShopInfo shop = repo.ShopInfo();
            Pdf.Invoice(path, shop, AppState.Session.ImageFile(shop.Logo), row, lines, serials);
        })) return;
        Open(path);
    }

    public static async Task Labels(IReadOnlyList<Label> labels, int widthMm, int heightMm, string? footer, string suggestedName)
    {
        // An empty label list shows no dialog and writes no file.
        if (labels.Count == 0) return;
        string? path = await Ui.PickSaveFile("Lưu tem PDF", suggestedName, Ui.PdfType);
        if (path == null) return;
        if (await Ui.Run(() => Pdf.Labels(path, labels, widthMm, heightMm, footer))) Open(path);
    }

    // UseShellExecute + a resolved path → the OS hands it to the default PDF
    // viewer; no shell string gets built, so the path can't be injected into.
    static void Open(string file)
    {
        // A failure to open is ignored. By then the PDF is already saved.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file) { UseShellExecute = true }); }
        catch { }
    }
}
