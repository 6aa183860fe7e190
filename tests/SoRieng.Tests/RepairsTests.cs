using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using SoRieng.Core.Data;
using SoRieng.Desktop.Services;
using SoRieng.Desktop.ViewModels;
using Xunit;

namespace SoRieng.Tests;

public class RepairsTests
{
    [AvaloniaFact]
    public async Task EditorChecksSerialAndSaves()
    {
        using var m = new TestPlatform();
        using var session = m.OpenSession();
        AppState.Session = session;
        var repo = session.Repo!;
        var pid = repo.SaveProduct(new Product { Model = "FX3U-32MT", Name = "PLC", TrackSerial = true, WarrantyMonths = 12 });
        var sold = Clock.FromLocal(DateTime.Now.AddMonths(-2));
        repo.SaveVoucher(new VoucherInput { Type = "IN", Date = sold - 86_400_000, Lines = [new LineInput(pid, 1, 100_000, ["SN-A1"])] });
        repo.SaveVoucher(new VoucherInput { Type = "OUT", Date = sold, PartnerName = "Anh Nam", Lines = [new LineInput(pid, 1, 150_000, ["SN-A1"])] });
        var window = new Window();
        window.Show();
        Ui.Owner = window;

        var ed = new RepairEditorViewModel(new Repair(), null);
        var save = ed.SaveCommand.ExecuteAsync(null);
        Assert.Contains("Nhập SN, chọn mã hàng hoặc ghi tên thiết bị.", Dialogs.Text(window));
        Dialogs.Click(window, "OK");
        await save;

        ed.Serial = "SN-ZZ";
        ed.CheckSerialCommand.Execute(null);
        Assert.Equal("Không tìm thấy SN này trong phiếu nào.", ed.SerialInfo);

        ed.Serial = "SN-A1";
        ed.CheckSerialCommand.Execute(null);
        Assert.Contains("cho Anh Nam", ed.SerialInfo);
        Assert.Contains("CÒN bảo hành", ed.SerialInfo);
        Assert.Equal((pid, "Anh Nam", true), (ed.Product!.Id, ed.PartnerName, ed.InWarranty));

        await ed.SaveCommand.ExecuteAsync(null);
        var list = new RepairsViewModel();
        list.Reload();
        var t = Assert.Single(list.Rows);
        Assert.Equal("BH" + DateTime.Now.ToString("yyMM") + "-001", t.R.Code);
        Assert.Equal(("FX3U-32MT", "Anh Nam", "RECEIVED", true), (t.Title, t.PartnerName, t.R.Status, t.R.InWarranty));
    }
}
