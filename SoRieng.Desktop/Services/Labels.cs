/*
 * Renders PDF documents with SkiaSharp: a paged A5 sales invoice or quote, and a file of QR labels
 * with one page per label. It also has helpers that turn period labels and picked dates into
 * stored time values. Invoice draws from top to bottom by moving a shared y baseline through local
 * functions, and BreakPage ends the page and redraws the table header when too little room is
 * left. Both documents share cached typefaces, paint factories and QrImage, and each ends its open
 * page before Close. Periods maps the labels in All to DateRange values and converts a picked date
 * to a stored timestamp, keeping an unchanged day's original time.
 */
using Avalonia.Platform;
using QRCoder;
using SkiaSharp;
using SoRieng.Core.Data;
using SoRieng.Core.IO;
using SoRieng.Core.Util;

namespace SoRieng.Desktop.Services;

/// <summary>
/// Qr is the payload encoded into the code; Title, Line2 and Line3 are drawn beside it at shrinking
/// sizes, and a blank line is skipped.
/// </summary>
public sealed record Label(string Qr, string Title, string Line2, string Line3 = "");

public static class Pdf
{
    public const string ProductQr = "DDA:P:", SerialQr = "DDA:S:", VoucherQr = "DDA:V:";

    /// <summary>
    /// Each typeface is loaded on first use and cached in a static field, so later calls reuse the
    /// same instance.
    /// </summary>
    static SKTypeface? _regular, _bold;
    static SKTypeface Regular => _regular ??= LoadFont("Inter-Regular.ttf");
    static SKTypeface Bold => _bold ??= LoadFont("Inter-Bold.ttf");

    /// <summary>
    /// Reads the font from the Inter asset package; if it can't be opened or parsed,
    /// SKTypeface.Default is returned instead of throwing.
    /// </summary>
    static SKTypeface LoadFont(string file)
    {
        try
        {
            using var s = AssetLoader.Open(new Uri($"avares://Avalonia.Fonts.Inter/Assets/{file}"));
            return SKTypeface.FromStream(s) ?? SKTypeface.Default;
        }
        catch { return SKTypeface.Default; }
    }

    /// <summary>
    /// Each call returns a new paint that the caller owns and disposes; Text later sets its
    /// alignment and color on every draw.
    /// </summary>
    static SKPaint Font(bool bold, float size) => new()
    {
        Typeface = bold ? Bold : Regular, TextSize = size, IsAntialias = true,
        SubpixelText = true, Color = SKColors.Black,
    };

    static void Text(SKCanvas c, string t, float x, float y, SKPaint f, SKTextAlign align, SKColor? color = null)
    {
        // Color is reset on every call, so a grey line does not carry its color into the next line
        // drawn with the same paint.
        f.TextAlign = align; f.Color = color ?? SKColors.Black;
        c.DrawText(t, x, y, f);
    }

    static readonly SKColor Grey = new(85, 85, 85);
    /// <summary>
    /// Smooth filters the scaled logo; Sharp uses no filtering so QR modules keep hard edges when
    /// the bitmap is scaled to fit.
    /// </summary>
    static readonly SKPaint Smooth = new() { FilterQuality = SKFilterQuality.High };
    static readonly SKPaint Sharp = new() { FilterQuality = SKFilterQuality.None };
    static readonly SKPaint Rule = new() { Color = new(153, 153, 153), StrokeWidth = 0.6f };

    /// <summary>
    /// Encodes at error-correction level M into a PNG with 10 pixels per module, then decodes it
    /// into an image the caller disposes.
    /// </summary>
    static SKImage QrImage(string payload)
    {
        using var gen = new QRCodeGenerator();
        using var code = gen.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M);
        return SKImage.FromEncodedData(new PngByteQRCode(code).GetGraphic(10));
    }

    /// <summary>
    /// The ellipsis counts toward max: Fit("Hello world", 6) keeps 5 characters and gives "Hello…".
    /// </summary>
    static string Fit(string s, int max) => s.Length <= max ? s : s[..(max - 1)] + "…";

    // A5 receipt: 420 × 595 pt, with an embedded font so Vietnamese keeps its
    // diacritics.
    public static void Invoice(string outFile, ShopInfo shop, string? logoFile, VoucherRow row,
        IReadOnlyList<LineDetail> lines, IReadOnlyDictionary<long, List<string>> serials)
    {
        // Sizes are in points; Left and Right are 24pt margins (420 − 24 = 396) that bound every
        // rule and right-aligned column.
        const float W = 420, H = 595, Left = 24, Right = 396;

        using var stream = new SKFileWStream(outFile);
        using var doc = SKDocument.CreatePdf(stream, new SKDocumentPdfMetadata
        {
            Title = row.V.Code, Creator = "Sổ Riêng", RasterDpi = 300, EncodingQuality = 101,
        });
        using var bold = Font(true, 10);
        using var body = Font(false, 9);
        using var small = Font(false, 7.5f);
        // The local functions below capture c and y; BreakPage reassigns c, so drawing after a
        // break lands on the new page.
        SKCanvas c = doc.BeginPage(W, H);
        float y;

        void Line(string t, float x, SKPaint? f = null, SKColor? color = null) => Text(c, t, x, y, f ?? bold, SKTextAlign.Left, color);
        void RightAligned(string t, float x, SKPaint? f = null) => Text(c, t, x, y, f ?? bold, SKTextAlign.Right);
        void Center(string t, SKPaint? f = null, SKColor? color = null) => Text(c, t, W / 2, y, f ?? bold, SKTextAlign.Center, color);

        Voucher v = row.V;
        // A quote changes the heading and hides the warranty lines and the paid and remaining
        // rows.
        bool quote = v.Type == "QUOTE";
        float hdrX = Left;
        if (logoFile is not null && File.Exists(logoFile))
        {
            // A logo that fails to load or decode is skipped, and the header text stays at the
            // left margin.
            try
            {
                using var logo = SKImage.FromEncodedData(logoFile);
                if (logo != null)
                {
                    // Scales the longer side to 40pt, keeping the aspect ratio: a 200×100 logo
                    // gives sc = 0.2 and is drawn 40×20, centered from y 34 to 54, and the header
                    // text starts 10pt to its right.
                    float sc = 40f / Math.Max(logo.Width, logo.Height);
                    float lw = logo.Width * sc, lh = logo.Height * sc;
                    c.DrawImage(logo, new SKRect(Left, Left + (40 - lh) / 2, Left + lw, Left + (40 + lh) / 2), Smooth);
                    hdrX = Left + lw + 10;
                }
            }
            catch { }
        }

        // y is the text baseline; the fixed baselines 36 and 82 keep the title block in place
        // whether or not the phone and address lines appear.
        y = 36; using (SKPaint title = Font(true, 13)) Line(Fit(shop.Name, 50), hdrX, title);
        if (!string.IsNullOrWhiteSpace(shop.Phone)) { y += 12; Line("ĐT: " + shop.Phone, hdrX, body); }
        if (!string.IsNullOrWhiteSpace(shop.Address)) { y += 11; Line(Fit(shop.Address, 80), hdrX, small, Grey); }

        y = 82; using (SKPaint heading = Font(true, 15)) Center(quote ? "BÁO GIÁ" : "HOÁ ĐƠN BÁN HÀNG", heading);
        y += 13; Center("Số: " + v.Code + "   Ngày: " + Fmt.Date(v.Date), body);

        y += 18; Line("Khách hàng: " + row.PartnerName, Left, body);
        if (!string.IsNullOrWhiteSpace(row.PartnerPhone)) RightAligned("ĐT: " + row.PartnerPhone, Right, body);
        if (row.ProjectName is not null) { y += 11; Line("Công trình: " + row.ProjectName, Left, small, Grey); }

        // # and the product name are left-aligned at their x; quantity, price and total are
        // right-aligned to theirs.
        const float XNo = Left, XName = 42, XQty = 246, XPrice = 326, XTotal = Right;
        // Draws the column headings between two rules; it runs once here and again on every page
        // that BreakPage opens.
        void Header()
        {
            y += 14;
            c.DrawLine(Left, y - 10, Right, y - 10, Rule);
            Text(c, "#", XNo, y, bold, SKTextAlign.Left);
            Text(c, "Sản phẩm", XName, y, bold, SKTextAlign.Left);
            Text(c, "SL", XQty, y, bold, SKTextAlign.Right);
            Text(c, "Đơn giá", XPrice, y, bold, SKTextAlign.Right);
            Text(c, "Thành tiền", XTotal, y, bold, SKTextAlign.Right);
            y += 4;
            c.DrawLine(Left, y, Right, y, Rule);
        }
        void BreakPage(float need)
        {
            // Breaks when the next block would come within 44pt of the bottom: at y = 530 with
            // need 30, 560 ≥ 551, so a new page starts at y = 24 with the header redrawn.
            if (y + need < H - 44) return;
            doc.EndPage(); c = doc.BeginPage(W, H); y = 24; Header();
        }

        Header();
        for (int i = 0; i < lines.Count; i++)
        {
            LineDetail l = lines[i];
            // 30pt is reserved for the row and its detail lines; only the serial rows check for a
            // break again, 12pt each.
            BreakPage(30);
            y += 12;
            Text(c, (i + 1).ToString(), XNo, y, body, SKTextAlign.Left);
            Text(c, Fit(l.Model, 34), XName, y, bold, SKTextAlign.Left);
            RightAligned($"{l.Qty} {l.Unit}", XQty, body);
            RightAligned(Fmt.Num(l.UnitPrice), XPrice, body);
            RightAligned(Fmt.Num(l.Total), XTotal, body);
            if (!string.IsNullOrWhiteSpace(l.Name))
            {
                y += 10; Text(c, Fit(l.Name, 60), XName, y, small, SKTextAlign.Left, Grey);
            }
            if (serials.TryGetValue(l.LineId, out List<string>? sn))
            {
                // Serials are printed three per line, and each line checks for a page break first.
                foreach (string[] chunk in sn.Chunk(3))
                {
                    BreakPage(12); y += 10;
                    Text(c, "SN: " + string.Join(", ", chunk), XName, y, small, SKTextAlign.Left, Grey);
                }
            }
            if (l.WarrantyMonths > 0 && !quote)
            {
                y += 10; Text(c, $"Bảo hành {l.WarrantyMonths} tháng", XName, y, small, SKTextAlign.Left, Grey);
            }
            y += 4;
            c.DrawLine(Left, y, Right, y, Rule);
        }

        // QUOTE's Paid/Remaining are meaningless (never a payment), so the bank
        // block keys off the net amount instead.
        long due = quote ? row.Net : row.Remaining;
        // A new page is started unless at least 140pt is left for the totals block, or 187pt when
        // the payment QR (12 + 96) follows the totals (65) and the note (14).
        BreakPage(shop.HasBank && due > 0 ? 187 : 140);
        // Each row moves down 13pt and right-aligns its label on the price column and its amount
        // on the right margin.
        void Total(string label, long value, SKPaint f)
        {
            y += 13;
            Text(c, label, XPrice, y, f, SKTextAlign.Right);
            Text(c, Fmt.Money(value), XTotal, y, f, SKTextAlign.Right);
        }
        Total("Tiền hàng:", row.Amount, body);
        // The discount is passed negated, so it prints as a deduction.
        if (v.Discount > 0) Total("Giảm giá:", -v.Discount, body);
        Total(quote ? "Tổng báo giá:" : "Tổng thanh toán:", row.Net, bold);
        if (!quote)
        {
            Total("Đã trả:", row.Paid, body);
            if (row.Remaining > 0) Total("Còn lại:", row.Remaining, bold);
        }

        if (!string.IsNullOrWhiteSpace(v.Note))
        {
            y += 14; Line("Ghi chú: " + Fit(v.Note, 100), Left, small, Grey);
        }

        // Unpaid amount + bank on file → a QR the buyer scans in their bank app.
        if (shop.HasBank && due > 0)
        {
            // The QR's top sits at y and the text beside it starts 14pt lower; y then advances by
            // the 96pt QR height.
            y += 12;
            // The transfer content "TT " + code is the same text printed below as Nội dung, so the
            // printed and scanned references match.
            string payload = VietQr.Payload(shop.BankBin!, shop.BankAccount!, due, "TT " + v.Code);
            const float Qr = 96;
            using (var img = QrImage(payload))
                c.DrawImage(img, new SKRect(Left, y, Left + Qr, y + Qr), Sharp);

            float bx = Left + Qr + 10, by = y + 14;
            Text(c, "Quét mã để chuyển khoản", bx, by, bold, SKTextAlign.Left);
            by += 13; Text(c, VietQr.BankName(shop.BankBin), bx, by, body, SKTextAlign.Left);
            by += 12; Text(c, "STK: " + shop.BankAccount, bx, by, body, SKTextAlign.Left);
            by += 12;
            // The holder line is optional; by only advances when it is drawn, so the amount line
            // moves up when it is absent.
            if (!string.IsNullOrWhiteSpace(shop.BankHolder))
            { Text(c, shop.BankHolder.ToUpperInvariant(), bx, by, body, SKTextAlign.Left); by += 12; }
            Text(c, "Số tiền: " + Fmt.Money(due), bx, by, body, SKTextAlign.Left);
            by += 12; Text(c, "Nội dung: TT " + v.Code, bx, by, body, SKTextAlign.Left);
            y += Qr;
        }

        // Drawn at a fixed baseline 24pt above the bottom of the last page, whatever y has
        // reached.
        if (!string.IsNullOrWhiteSpace(shop.InvoiceNote))
        {
            // Pinned above the margin: every other line just stacks, but the closing
            // note is meant for the bottom of the sheet.
            Text(c, shop.InvoiceNote, (Left + Right) / 2, H - 24, small, SKTextAlign.Center, Grey);
        }

        // The last page is ended before Close finishes writing the PDF to the stream.
        doc.EndPage();
        doc.Close();
    }

    // mm → pt here: 1mm = 2.8346457pt (72/25.4).
    public static void Labels(string outFile, IReadOnlyList<Label> labels, int widthMm, int heightMm, string? footer)
    {
        // A 50×30 mm label gives w ≈ 141.7pt, h ≈ 85.0pt and pad ≈ 5.7pt, so the square QR is h −
        // 2·pad ≈ 73.7pt.
        float w = widthMm * 2.8346457f, h = heightMm * 2.8346457f, pad = 2 * 2.8346457f;
        float qr = h - 2 * pad;
        using var stream = new SKFileWStream(outFile);
        using SKDocument doc = SKDocument.CreatePdf(stream, new SKDocumentPdfMetadata
        {
            Title = "Tem QR", Creator = "Sổ Riêng", RasterDpi = 300, EncodingQuality = 101
        });

        // Each label gets its own page, sized exactly to the label.
        foreach (Label label in labels)
        {
            SKCanvas c = doc.BeginPage(w, h);
            using (SKImage img = QrImage(label.Qr))
                c.DrawImage(img, new SKRect(pad, pad, pad + qr, pad + qr), Sharp);

            // The text column starts one pad to the right of the QR; for the label above, tx ≈
            // 85.0 and textW ≈ 141.7 − 85.0 − 5.7 ≈ 51.0.
            float tx = pad * 2 + qr, textW = w - tx - pad;
            float y = pad;
            // Shrinks the font by 0.5pt steps until the text fits or the size reaches 4pt; each
            // line moves the baseline down by its size plus a 25% gap.
            void Line(string text, bool bold, float maxSize)
            {
                if (string.IsNullOrWhiteSpace(text)) return;
                using SKPaint p = Font(bold, maxSize);
                while (p.MeasureText(text) > textW && p.TextSize > 4) p.TextSize -= 0.5f;
                // If the text is still too wide at 4pt, characters are cut from the end without an
                // ellipsis, keeping at least one.
                string fit = text;
                while (p.MeasureText(fit) > textW && fit.Length > 1) fit = fit[..^1];
                y += p.TextSize; c.DrawText(fit, tx, y, p); y += p.TextSize * 0.25f;
            }
            // The base size is a sixth of the height: on a 30mm label, about 14.2, 11.3 and 9.9pt
            // for the three lines before any shrinking.
            float size = h / 6;
            Line(label.Title, true, size);
            Line(label.Line2, false, size * 0.8f);
            Line(label.Line3, false, size * 0.7f);

            if (!string.IsNullOrWhiteSpace(footer))
            {
                using SKPaint p = Font(false, size * 0.6f);
                // The footer sits on the bottom padding line and, unlike the lines above, is not
                // shrunk or trimmed to textW.
                c.DrawText(footer, tx, h - pad, p);
            }
            doc.EndPage();
        }
        doc.Close();
    }
}

// Resolves a period label to a concrete date range at the moment it is picked.
public static class Periods
{
    /// <summary>
    /// Range returns null for the first label and for any label not listed.
    /// </summary>
    public static IReadOnlyList<string> All { get; } = ["Tất cả thời gian", "Hôm nay", "Tháng này", "Tháng trước", "Năm nay", "Năm trước"];

    public static DateRange? Range(string label)
    {
        // Month and year bounds come from local time, while "Hôm nay" passes Clock.Now straight to
        // DateRange.Days.
        DateTime now = Clock.ToLocal(Clock.Now);
        // AddMonths(-1) rolls back across the year, so in January lastMonth is December of the
        // previous year.
        DateTime lastMonth = now.AddMonths(-1);
        return label switch
        {
            "Hôm nay" => DateRange.Days(Clock.Now, Clock.Now),
            "Tháng này" => DateRange.Month(now.Year, now.Month),
            "Tháng trước" => DateRange.Month(lastMonth.Year, lastMonth.Month),
            "Năm nay" => DateRange.Year(now.Year),
            "Năm trước" => DateRange.Year(now.Year - 1),
            _ => null,
        };
    }

    // original ties an unchanged date to its original time of day — a save
    // that re-picks the same date but keeps a 15:30 timestamp would otherwise
    // rewrite the voucher to 09:00 on every reopen and save.
    public static long ToMillis(DateTime? picked, long original = 0)
    {
        // With no pick, the original timestamp is kept, or the current time is used when original
        // is 0.
        if (picked is not { } p) return original == 0 ? Clock.Now : original;
        // If the picked day is the same local day as the original, the original timestamp is
        // returned unchanged.
        if (original != 0 && Clock.ToLocal(original).Date == p.Date) return original;
        // A new day takes the current time of day if it is today, and 09:00 local time otherwise.
        return Clock.FromLocal(p.Date + (p.Date == DateTime.Today ? DateTime.Now.TimeOfDay : TimeSpan.FromHours(9)));
    }
}
