using SoRieng.Core.Data;

namespace SoRieng.Core.Util;

/// <summary>Khoảng thời gian nửa mở [From, To) theo epoch-ms UTC, ánh theo lịch giờ VN.</summary>
public readonly record struct DateRange(long From, long To)
{
    /// <summary>
    /// The range is half-open: To belongs to the next range, so adjacent months share a boundary
    /// without counting it twice.
    /// </summary>
    public bool Contains(long t) => t >= From && t < To;

    /// <summary>Tháng mục tiêu, month1 là 1-12.</summary>
    public static DateRange Month(int year, int month1)
    {
        // A month1 outside 1-12 throws ArgumentOutOfRangeException. AddMonths(1) rolls December
        // over into January of the next year.
        var s = new DateTime(year, month1, 1);
        return new(Clock.FromLocal(s), Clock.FromLocal(s.AddMonths(1)));
    }

    public static DateRange Year(int year)
    {
        var s = new DateTime(year, 1, 1);
        return new(Clock.FromLocal(s), Clock.FromLocal(s.AddYears(1)));
    }

    /// <summary>Ngày bắt đầu của một mốc bất kỳ.</summary>
    public static long StartOfDay(long t) => Clock.FromLocal(Clock.ToLocal(t).Date);

    /// <summary>Từ ngày N đến ngày M (bao cả ngày M).</summary>
    public static DateRange Days(long fromDay, long toDayInclusive) =>
        new(StartOfDay(fromDay), Clock.FromLocal(Clock.ToLocal(toDayInclusive).Date.AddDays(1)));
}
