/*
 * Uses SerialLookupViewModel to search serial numbers as the query changes. Each change of Query
 * recomputes the rows at once, with no command to run. A single match is selected on its own and
 * fills the move history and the detail text with the sale and the warranty.
 */
using SoRieng.Core.Data;
using SoRieng.Desktop.Services;
using SoRieng.Desktop.ViewModels;
using Xunit;

namespace SoRieng.Tests;

public class SerialLookupTests
{
    [Fact]
    public void FindsAnSnBoughtAndSoldWithItsWarranty()
    {
        using var m = new TestPlatform();
        using var session = m.OpenSession();
        AppState.Session = session;
        var repo = session.Repo!;
        var pid = repo.SaveProduct(new Product { Model = "FX3U-32MT", Name = "PLC", TrackSerial = true, WarrantyMonths = 12 });
        var now = Clock.Now;
        repo.SaveVoucher(new VoucherInput { Type = "IN", Date = now - 86_400_000, PartnerName = "Cty ABC",
            Lines = [new LineInput(pid, 2, 100_000, ["SN-A1", "SN-A2"])] });
        repo.SaveVoucher(new VoucherInput { Type = "OUT", Date = now, PartnerName = "Anh Nam",
            Lines = [new LineInput(pid, 1, 150_000, ["SN-A1"])] });
        var vm = new SerialLookupViewModel();

        // One character is under the two-character minimum, so no rows are listed and the footer
        // asks for more.
        vm.Query = "S";
        Assert.Empty(vm.Rows);
        Assert.StartsWith("Gõ ít nhất 2 ký tự", vm.Footer);

        // "SN-A" matches both serials, and with more than one match nothing is selected.
        vm.Query = "SN-A";
        Assert.Equal(2, vm.Rows.Count);
        Assert.Null(vm.Selected);

        // Lowercase "a1" still finds SN-A1, and the one match is selected on its own.
        vm.Query = "a1";
        var sn = Assert.Single(vm.Rows);
        Assert.Same(sn, vm.Selected);
        // The moves are listed newest first: the sale, then the purchase.
        Assert.Equal(["OUT", "IN"], vm.Moves.Select(x => x.Type));
        // The warranty end is the sale date plus 12 months, counted in local time.
        var end = Clock.FromLocal(Clock.ToLocal(now).AddMonths(12));
        Assert.Equal($"FX3U-32MT · PLC\nĐã bán cho Anh Nam ngày {SoRieng.Core.Util.Fmt.Date(now)}\nHạn bảo hành {SoRieng.Core.Util.Fmt.Date(end)} · còn bảo hành", vm.Detail);

        vm.Query = "SN-A2";
        // The unsold serial is reported as still in stock.
        Assert.StartsWith("FX3U-32MT · PLC\nĐang ở trong kho", vm.Detail);
    }
}
