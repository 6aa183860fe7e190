/*
 * Converts repository data to CSV text for products with stock, voucher lines and office expenses,
 * writes sample files that use the same column sets, and imports CSV back into the repository.
 * ImportText parses the text and indexes the header row. It wraps each later row in a CsvRow that
 * carries its file line number, then picks an importer by testing the header against voucher,
 * expense and product columns in that order. Each importer catches exceptions per row or per
 * voucher group and records them in an ImportReport alongside added, updated or skipped counts, so
 * one bad row does not stop the rest. Voucher and expense import can create missing products,
 * categories, partners and projects as they go.
 */
namespace SoRieng.Core.IO;

using System.Linq;
using SoRieng.Core.Data;

/// <summary>Export tồn kho / phiếu / chi phí, import từ file mẫu (dòng đầu là tên cột).</summary>
public sealed class CsvService
{
    /// <summary>
    /// Every export and import method reads and writes through this repository.
    /// </summary>
    readonly Repo _repo;
    public CsvService(Repo repo) { _repo = repo; }
    // ---- Export ----
    /// <summary>Tồn kho hiện tại</summary>
    public string ExportProducts()
    {
        // Csv.Write is given the header followed by plain string lists, so the cell order in the
        // array below must match CsvSchema.ProductColumns.
        var rows = new List<IReadOnlyList<string>> { CsvSchema.ProductColumns };
        foreach (ProductRow r in _repo.ProductRows())
        {
            Product p = r.P;
            // A missing category name becomes an empty cell, and TrackSerial is written as 1 or 0.
            // The trailing stock and average cost cells are not read back by ImportProducts.
            rows.Add(new[] { p.Sku, p.Model, p.Name, r.CategoryName ?? "", p.Spec, p.Unit,
                p.TrackSerial ? "1" : "0", p.WarrantyMonths.ToString(),
                p.MinStock.ToString(), p.SalePrice.ToString(), p.Note, p.Kind,
                r.Stock.ToString(), r.AvgCost.ToString() });
        }
        return Csv.Write(rows);
    }

    /// <summary>Mỗi dòng là 1 vật tư (giống tab Phiếu). Serial nhiều cái cách | .</summary>
    public string ExportVouchers(long from = long.MinValue, long to = long.MaxValue)
    {
        var rows = new List<IReadOnlyList<string>> { CsvSchema.VoucherColumns };
        // These lookups are built once so that each voucher line resolves its product and category
        // without querying the repository again.
        var cats = _repo.Categories().ToDictionary(c => c.Id);
        var prods = _repo.Products().ToDictionary(p => p.Id);
        Dictionary<long, VoucherRow> rowByVoucher = _repo.VoucherRows()
            .ToDictionary(r => r.V.Id, r => r);
        foreach (Voucher v in _repo.Vouchers())
        {
            // The date range is half-open, [from, to). The defaults include every voucher.
            if (v.Date < from || v.Date >= to) { continue; }
            // head can be null. In that case the partner and project cells stay empty and paid
            // falls back to 0.
            rowByVoucher.TryGetValue(v.Id, out VoucherRow? head);
            // first counts only lines that are actually written, so a skipped line never takes the
            // first slot that carries the voucher-level fields.
            int first = 0;
            foreach (VoucherLine l in _repo.Lines(v.Id))
            {
                // Lines whose product is no longer found are left out of the export.
                if (!prods.TryGetValue(l.ProductId, out Product? p)) { continue; }
                // Fees, note, discount, paid and project appear only on a voucher's first exported
                // line. For a three-line voucher, rows two and three leave those cells blank. This
                // matches ImportVouchers, which takes the first non-empty value in a group.
                bool isFirst = first++ == 0;
                rows.Add(new[] {
                    v.Code, v.Type, Csv.FormatDate(v.Date),
                    head?.PartnerName ?? "", head?.PartnerPhone ?? "",
                    p.Sku, p.Model, p.Name, p.CategoryId != null && cats.TryGetValue(p.CategoryId.Value, out Category? c) ? c.Name : "",
                    p.Spec, l.Qty.ToString(), l.UnitPrice.ToString(),
                    string.Join("|", _repo.SerialsOfLine(l.Id)),
                    isFirst ? v.ShippingFee.ToString() : "", isFirst ? v.OtherFee.ToString() : "", isFirst ? v.Note : "",
                    isFirst ? v.Discount.ToString() : "",
                    isFirst && VoucherType.HasPayment(v.Type) ? (head?.Paid ?? 0).ToString() : "",
                    isFirst ? head?.ProjectName ?? "" : "",
                });
            }
        }
        return Csv.Write(rows);
    }

    /// <summary>Chi phí văn phòng</summary>
    public string ExportExpenses()
    {
        var rows = new List<IReadOnlyList<string>> { CsvSchema.ExpenseColumns };
        // Expenses are exported in ascending date order.
        foreach (ExpenseRow r in _repo.ExpenseRows().OrderBy(r => r.E.Date))
        {
            rows.Add(new[] { Csv.FormatDate(r.E.Date), r.CategoryName ?? "", r.E.Amount.ToString(),
                r.PartnerName ?? "", r.ProjectName ?? "", r.E.Note });
        }
        return Csv.Write(rows);
    }

    // ---- File mẫu ----
    public static string TemplateVouchers() => Csv.Write(new List<IReadOnlyList<string>>
    {
        CsvSchema.VoucherColumns,
        new[] { "N2610-001", "IN", "2026-10-01", "Cty ABC", "0901234567", "", "FX3U-32MT",
            "PLC Mitsubishi FX3U 32 I/O", "PLC", "24VDC, 16DI/16DO transistor", "5", "2500000", "", "50000", "0",
            "Nhập lô đầu", "", "", "" },
        new[] { "N2610-001", "IN", "2026-10-01", "Cty ABC", "0901234567", "", "HMI-7IN",
            "Màn HMI 7 inch", "HMI", "7in, RS485, Ethernet", "2", "1800000", "", "", "",
            "", "", "", "" },
        new[] { "X2610-001", "OUT", "2026-10-05", "Anh Nam xưởng gỗ", "0912345678", "", "FX3U-32MT",
            "", "", "", "2", "3200000", "SN0001|SN0002", "0", "0",
            "Khách trả ship", "100000", "3000000", "Xưởng gỗ A Nam – 10/2026" },
    });

    /// <summary>
    /// The sample rows leave sku blank, so importing them matches products by model. The stock and
    /// average cost columns are also left blank.
    /// </summary>
    public static string TemplateProducts() => Csv.Write(new List<IReadOnlyList<string>>
    {
        CsvSchema.ProductColumns,
        new[] { "", "FX3U-32MT", "PLC Mitsubishi FX3U 32 I/O", "PLC", "24VDC, 16DI/16DO transistor",
            "cái", "1", "12", "2", "3200000", "", "GOODS", "", "" },
        new[] { "", "LAP-DAT", "Công lắp đặt tủ điện", "Dịch vụ", "", "công", "0", "0", "0",
            "1500000", "", "SERVICE", "", "" },
    });

    /// <summary>
    /// The second sample row shows partner and project given by name. The import resolves or
    /// creates both.
    /// </summary>
    public static string TemplateExpenses() => Csv.Write(new List<IReadOnlyList<string>>
    {
        CsvSchema.ExpenseColumns,
        new[] { "2026-10-03", "Công cụ, dụng cụ", "450000", "", "", "Mua đồng hồ VOM" },
        new[] { "2026-10-06", "Tiếp khách, gặp gỡ", "300000", "Anh Nam xưởng gỗ",
            "Xưởng gỗ A Nam – 10/2026", "Cafe khảo sát" },
    });

    // ---- Import ----
    public ImportReport Import(byte[] bytes) => ImportText(Csv.Decode(bytes));

    /// <summary>
    /// The header is tested as voucher, then expense, then product, and the first match decides the
    /// importer.
    /// </summary>
    public ImportReport ImportText(string text)
    {
        List<List<string>> all = Csv.Parse(text);
        // A file with no rows at all, not even a header, is rejected.
        if (all.Count == 0) { throw new AppException("File trống"); }
        Dictionary<string, int> header = CsvRow.HeaderIndex(all[0]);
        var cols = header.Keys.ToList();
        List<CsvRow> rows = all.Skip(1).Select((r, i) => new CsvRow(header, r, i + 2)).ToList();
        if (CsvSchema.IsVoucherHeader(cols)) { return ImportVouchers(rows); }
        if (CsvSchema.IsExpenseHeader(cols)) { return ImportExpenses(rows); }
        if (CsvSchema.IsProductHeader(cols)) { return ImportProducts(rows); }
        // The error lists the column names that were read, to help spot a mistyped header.
        throw new AppException("Không nhận ra file. Dòng đầu phải là tên cột chuẩn (xem file mẫu). Đọc được: "
            + string.Join(", ", cols));
    }

    /// <summary>
    /// The name is trimmed and a blank name gives null. Otherwise the project is looked up by the
    /// trimmed name and created if it is absent, and its id is returned.
    /// </summary>
    long? ProjectId(string name)
    {
        string n = name.Trim();
        if (n.Length == 0) { return null; }
        Project? p = _repo.ProjectByName(n);
        return p != null ? p.Id : _repo.SaveProject(new Project { Name = n });
    }

    ImportReport ImportProducts(List<CsvRow> rows)
    {
        var rep = new ImportReport("Sản phẩm");
        foreach (CsvRow r in rows)
        {
            try
            {
                // model is the only required product cell.
                string model = r["model"];
                if (model.Length == 0) { rep.Messages.Add($"Dòng {r.LineNo}: thiếu model"); continue; }
                string sku = r["sku"];
                // An existing product is matched by sku first. If the sku is blank or unknown, it
                // falls back to matching by model.
                Product? existing = sku.Length > 0 ? _repo.ProductBySku(sku) : null;
                existing ??= _repo.ProductByModel(model);
                long? cat = r["category"].Length > 0 ? _repo.GetOrCreateCategory(r["category"]) : null;
                // Changes are made on a Copy of the stored product. A new product starts with the
                // row's sku and model.
                Product p = existing?.Copy() ?? new Product { Sku = sku, Model = model };
                p.Model = model;
                // Blank cells keep the current value, so a row updates only the columns it fills.
                if (r["name"].Length > 0) { p.Name = r["name"]; }
                if (r["spec"].Length > 0) { p.Spec = r["spec"]; }
                if (cat != null) { p.CategoryId = cat; }
                if (r["unit"].Length > 0) { p.Unit = r["unit"]; }
                if (r["track_serial"].Length > 0) { p.TrackSerial = Csv.ParseBool(r["track_serial"]); }
                // The numeric fields change only when the cell parses as a number. Warranty and
                // minimum stock are narrowed to int.
                if (Csv.ParseLong(r["warranty_months"]) is long w) { p.WarrantyMonths = (int)w; }
                if (Csv.ParseLong(r["min_stock"]) is long m) { p.MinStock = (int)m; }
                if (Csv.ParseLong(r["sale_price"]) is long sp) { p.SalePrice = sp; }
                if (r["note"].Length > 0) { p.Note = r["note"]; }
                // Importing a product always un-archives it.
                p.Archived = false;
                // Matching is done after upper-casing. "dv" or "dịch vụ" gives SERVICE, a blank
                // cell keeps the current kind, and any other text, such as "hàng", gives GOODS.
                p.Kind = r["kind"].ToUpperInvariant() switch
                {
                    "SERVICE" or "DICHVU" or "DỊCH VỤ" or "DV" => ProductKind.SERVICE,
                    "" => p.Kind,
                    _ => ProductKind.GOODS,
                };
                _repo.SaveProduct(p);
                // Added versus updated depends only on whether an existing product was matched.
                if (existing == null) { rep.Added++; } else { rep.Updated++; }
            }
            catch (Exception e) { rep.Messages.Add($"Dòng {r.LineNo}: {e.Message}"); }
        }
        return rep;
    }

    ImportReport ImportVouchers(List<CsvRow> rows)
    {
        var rep = new ImportReport("Phiếu");
        var groups = new Dictionary<string, List<CsvRow>>();
        var order = new List<string>();
        foreach (CsvRow r in rows)
        {
            // Rows without a code are grouped by type, date and partner, so rows that share all
            // three become one voucher.
            string key = r["voucher_code"].Length > 0
                ? r["voucher_code"]
                : $"AUTO|{r["type"]}|{r["date"]}|{r["partner"]}";
            // The key is upper-cased, so "n2610-001" and "N2610-001" fall into the same group.
            // order keeps the groups in first-appearance order.
            key = key.ToUpperInvariant();
            if (!groups.TryGetValue(key, out List<CsvRow>? g))
            {
                g = new List<CsvRow>(); groups[key] = g; order.Add(key);
            }
            g.Add(r);
        }
        foreach (List<CsvRow> group in order.Select(k => groups[k]))
        {
            // Type, date, partner and phone are taken from the group's first row only.
            CsvRow head = group[0];
            string code = head["voucher_code"];
            string label = code.Length > 0 ? code : $"dòng {head.LineNo}";
            try
            {
                // If the code already exists, the whole group is counted as skipped and nothing is
                // written.
                if (code.Length > 0 && _repo.VoucherByCode(code) != null) { rep.Skipped++; continue; }
                string type = Csv.ParseType(head["type"])
                    ?? throw new AppException($"type phải là IN, OUT, QUOTE, USE, RET_IN, RET_OUT (đang là \"{head["type"]}\")");
                long date = Csv.ParseDate(head["date"])
                    ?? throw new AppException($"date sai, dùng yyyy-MM-dd (đang là \"{head["date"]}\")");
                // Any line error thrown by BuildLine aborts this voucher and is reported under its
                // label.
                var lines = group.Select(r => BuildLine(r, type, rep, label)).ToList();
                // Discount, fees, note and project each take the first usable value found in the
                // group's rows, with 0 or empty as the default.
                long discount = group.Select(x => Csv.ParseLong(x["discount"])).FirstOrDefault(x => x != null) ?? 0;
                // Example from the sample X2610-001: 2 × 3,200,000 − 100,000 gives 6,300,000. That
                // value is used only when no paid cell is filled, and the sample fills paid with
                // 3,000,000.
                long defaultPaid = lines.Sum(l => l.Qty * l.UnitPrice) - discount;
                string? paidCell = group.Select(x => x["paid"]).FirstOrDefault(x => x.Length > 0);
                // PaidNow is null for voucher types without payment. Otherwise it is the paid cell
                // if one is given, or the computed default.
                _repo.SaveVoucher(new VoucherInput
                {
                    Code = code, Type = type, Date = date,
                    PartnerName = head["partner"], PartnerPhone = head["partner_phone"],
                    ShippingFee = group.Select(x => Csv.ParseLong(x["shipping_fee"])).FirstOrDefault(x => x != null) ?? 0,
                    OtherFee = group.Select(x => Csv.ParseLong(x["other_fee"])).FirstOrDefault(x => x != null) ?? 0,
                    Note = group.Select(x => x["note"]).FirstOrDefault(x => x.Length > 0) ?? "",
                    Lines = lines,
                    Discount = discount,
                    PaidNow = VoucherType.HasPayment(type)
                        ? (paidCell != null ? Csv.ParseLong(paidCell) : defaultPaid)
                        : null,
                    ProjectId = ProjectId(group.Select(x => x["project"]).FirstOrDefault(x => x.Length > 0) ?? ""),
                });
                rep.Added++;
            }
            catch (Exception e) { rep.Messages.Add($"Phiếu {label}: {e.Message}"); }
        }
        return rep;
    }

    /// <summary>
    /// The product is resolved by sku, then by model. If neither matches, a product is created from
    /// the row, with serial tracking turned on when serials are given.
    /// </summary>
    LineInput BuildLine(CsvRow r, string type, ImportReport rep, string label)
    {
        string sku = r["sku"];
        string model = r["model"];
        Product? p = (sku.Length > 0 ? _repo.ProductBySku(sku) : null) ?? (model.Length > 0 ? _repo.ProductByModel(model) : null);
        List<string> serials = Csv.SplitSerials(r["serials"]);
        if (p == null)
        {
            if (model.Length == 0) { throw new AppException($"dòng {r.LineNo} thiếu sku/model"); }
            long? cat = _repo.GetOrCreateCategory(r["category"]);
            long id = _repo.SaveProduct(new Product
            {
                Sku = sku, Model = model, Name = r["name"], Spec = r["spec"],
                CategoryId = cat, TrackSerial = serials.Count > 0,
            });
            // The product is reloaded by the id returned from SaveProduct so that p refers to the
            // stored record.
            p = _repo.ProductById(id)!;
            rep.Messages.Add($"Phiếu {label}: tạo mới sản phẩm {model}");
            // A newly created product on an outgoing voucher type gets an extra warning that its
            // stock will go negative.
            if (VoucherType.StockSign(type) < 0)
            {
                rep.Messages.Add($"Phiếu {label}: xuất {model} khi chưa có nhập -> tồn âm");
            }
        }
        long? qty = Csv.ParseLong(r["qty"]);
        // qty must parse and be above zero, and it is narrowed to int. A blank unit price becomes
        // 0.
        if (qty == null || qty <= 0) { throw new AppException($"dòng {r.LineNo}: qty phải > 0"); }
        return new LineInput(p.Id, (int)qty.Value, Csv.ParseLong(r["unit_price"]) ?? 0, serials, "");
    }

    /// <summary>
    /// Each expense row needs a parseable date and amount. A blank category becomes "Khác", and a
    /// category that does not exist yet is created before the expense is saved.
    /// </summary>
    ImportReport ImportExpenses(List<CsvRow> rows)
    {
        var rep = new ImportReport("Chi phí");
        foreach (CsvRow r in rows)
        {
            try
            {
                // The row is rejected if the date does not parse.
                long date = Csv.ParseDate(r["date"]) ?? throw new AppException($"date sai (\"{r["date"]}\")");
                // The row is rejected if the amount is blank or does not parse.
                long amount = Csv.ParseLong(r["amount"]) ?? throw new AppException("thiếu amount");
                string catName = r["category"].Length > 0 ? r["category"] : "Khác";
                ExpenseCategory? cat = _repo.ExpenseCategoryByName(catName);
                long catId = cat != null ? cat.Id : _repo.SaveExpenseCategory(new ExpenseCategory { Name = catName });
                // The partner is resolved or created from the partner cell, and the project is
                // resolved through ProjectId.
                _repo.SaveExpense(new Expense
                {
                    Date = date, CategoryId = catId, Amount = amount,
                    PartnerId = _repo.GetOrCreatePartner(r["partner"], "", null),
                    ProjectId = ProjectId(r["project"]), Note = r["note"],
                });
                rep.Added++;
            }
            catch (Exception e) { rep.Messages.Add($"Dòng {r.LineNo}: {e.Message}"); }
        }
        return rep;
    }
}
