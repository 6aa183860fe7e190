/*
 * Data-access layer for the stock, sales and service records. Every query runs through Db, and SQL
 * aggregates over voucher lines to produce stock, average cost, partner balances and serial
 * status. Every write goes through Write, which first checks the CanWrite gate, then runs the work
 * in Db.InTransaction, and raises Changed once when the outermost write succeeds. Save methods
 * trim and validate names or codes, reject duplicates that belong to another row, and then insert
 * when Id is 0 or update otherwise. SaveVoucher is the central write: it resolves the partner,
 * rewrites the lines with their cost, links serials, records the first payment and marks the
 * referenced quote. FinishStocktake reuses SaveVoucher, and the code generators scan existing
 * codes to pick the next number.
 */
using System.Globalization;
using Dapper;

namespace SoRieng.Core.Data;

/// <summary>
/// Mọi thao tác dữ liệu: một giao dịch = một phiếu/thao tác.
/// Mỗi method ghi tự mở transaction.
/// <see cref="Changed"/> báo UI làm mới.
/// </summary>
public sealed class Repo(Db db)
{
    /// <summary>
    /// Database wrapper from the primary constructor; every query and command in this class goes
    /// through it.
    /// </summary>
    public Db Db { get; } = db;
    /// <summary>
    /// Raised after the outermost Write succeeds, by NotifyChanged, and at the end of SaveShopInfo.
    /// It is not raised when the work throws.
    /// </summary>
    public event Action? Changed;
    /// <summary>
    /// Default prefix for NextSku. It is a const so it can serve as the default value of NextSku's
    /// optional parameter.
    /// </summary>
    public const string SkuPrefix = "DD";

    /// <summary>Cổng bản quyền: nếu trả VỀ false thì mọi thao tác GHI (lưu/sửa/xoá…) bị khoá — chỉ đọc &amp; sao
    /// lưu được. Mặc định luôn cho phép; app gắn <c>() => license.CanWrite</c>.</summary>
    public Func<bool> CanWrite { get; set; } = () => true;

    /// <summary>
    /// Called first in Write, so a refused write throws AppException before any transaction opens
    /// or any row is touched.
    /// </summary>
    private void Guard()
    {
        if (!CanWrite()) { throw new AppException("Đã hết hạn dùng thử: vẫn xem và sao lưu được, muốn thêm/sửa dữ liệu cần mua bản quyền (Thêm → Bản quyền)."); }
    }

    // Chỉ bắn Changed khi giao dịch GỐC xong mà không lỗi (lồng nhau chỉ dựa vào giao dịch gốc, vì nó bọc hết trong đó).
    private int _writeDepth;

    /// <summary>
    /// Runs a write in a transaction. Nesting is tracked by _writeDepth. For example, SaveVoucher
    /// calls GetOrCreatePartner: the depth goes 0→1 for the outer write, 1→2→1 for the inner one,
    /// and 1→0 at the end, so Changed fires once, after everything is done.
    /// </summary>
    private T Write<T>(Func<T> work)
    {
        // Guard runs before the depth increment, so a refused write leaves the depth unchanged and
        // raises nothing.
        Guard();
        // Incremented before the transaction starts, so any Write called from inside the work sees
        // a depth above zero and leaves raising the event to its caller.
        _writeDepth++;
        T result;
        // If InTransaction throws, the finally still restores the depth and the exception
        // propagates, so execution never reaches the Changed check below.
        try { result = Db.InTransaction(work); }
        finally { _writeDepth--; }
        // Only a write that brings the depth back to zero, and only after success, notifies
        // listeners. Inner writes stay silent because the outer transaction covers them.
        if (_writeDepth == 0) { Changed?.Invoke(); }
        return result;
    }
    /// <summary>
    /// Adapts an Action to the generic overload by returning a dummy 0, so both forms share the
    /// guard, the depth counting and the event.
    /// </summary>
    private void Write(Action work) { Write<int>(() => { work(); return 0; }); }

    /// <summary>Báo UI làm mới (dùng khi sửa thiết lập...).</summary>
    public void NotifyChanged() => Changed?.Invoke();

    // ── Loại hàng / đối tác ──

    public List<Category> Categories() => Db.Query<Category>("SELECT * FROM category ORDER BY name COLLATE NOCASE");

    /// <summary>
    /// Matches case-insensitively through SQLite's NOCASE collation, which folds only ASCII
    /// letters. LIMIT 1 returns a single row even if several compare equal.
    /// </summary>
    public Category? CategoryByName(string name) =>
        Db.First<Category>("SELECT * FROM category WHERE name = @name COLLATE NOCASE LIMIT 1", new { name });

    /// <summary>
    /// Sorted by name with the same NOCASE collation that the uniqueness checks use.
    /// </summary>
    public List<Partner> Partners() => Db.Query<Partner>("SELECT * FROM partner ORDER BY name COLLATE NOCASE");
    /// <summary>
    /// Returns null when no partner has this id; LoadVoucherInput relies on this for vouchers whose
    /// partner is missing.
    /// </summary>
    public Partner? PartnerById(long id) => Db.First<Partner>("SELECT * FROM partner WHERE id = @id", new { id });

    /// <summary>
    /// Used by GetOrCreatePartner and SavePartner to enforce case-insensitive unique partner names.
    /// </summary>
    public Partner? PartnerByName(string name) => Db.First<Partner>(
        "SELECT * FROM partner WHERE name = @name COLLATE NOCASE LIMIT 1", new { name });

    /// <summary>Tất cả đối tác kèm Mua/Bán (tổng tiền hàng theo phiếu) và Số dư.</summary>
    public List<PartnerRow> PartnerRows() => Db.QueryRows<Partner, PartnerRow>(
        """
        SELECT pa.*, 1 AS rowMark,
          COALESCE((SELECT SUM(l.qty * l.unitPrice) FROM voucher v JOIN voucher_line l ON l.voucherId = v.id
                    WHERE v.partnerId = pa.id AND v.type = 'IN'), 0) AS buyAmount,
          COALESCE((SELECT SUM(l.qty * l.unitPrice) FROM voucher v JOIN voucher_line l ON l.voucherId = v.id
                    WHERE v.partnerId = pa.id AND v.type = 'OUT'), 0) AS sellAmount,
          (SELECT COUNT(*) FROM voucher v WHERE v.partnerId = pa.id) AS voucherCount,
          COALESCE((SELECT SUM(
              (CASE WHEN v.type IN ('OUT','RET_OUT') THEN 1 WHEN v.type IN ('IN','RET_IN') THEN -1 ELSE 0 END)
              * (COALESCE((SELECT SUM(qty * unitPrice) FROM voucher_line WHERE voucherId = v.id), 0) - v.discount))
            FROM voucher v WHERE v.partnerId = pa.id), 0)
          - COALESCE((SELECT SUM(amount) FROM payment WHERE partnerId = pa.id AND type = 'RECEIVE'), 0)
          + COALESCE((SELECT SUM(amount) FROM payment WHERE partnerId = pa.id AND type = 'PAY'), 0) AS balance
        FROM partner pa ORDER BY pa.name COLLATE NOCASE
        """,
        (r, p) => r.Partner = p);

    // ── Sản phẩm / tồn ──

    /// <summary>Mọi sản phẩm kèm tồn.</summary>
    public List<ProductRow> ProductRows() => Db.QueryRows<Product, ProductRow>(
        """
        SELECT p.*, 1 AS rowMark, c.name AS categoryName,
          COALESCE(s.stock, 0) AS stock, COALESCE(s.inQty, 0) AS inQty,
          COALESCE(s.inValue, 0) AS inValue, COALESCE(s.outQty, 0) AS outQty
        FROM product p
        LEFT JOIN category c ON c.id = p.categoryId
        LEFT JOIN (
          SELECT l.productId AS pid,
            SUM((CASE WHEN v.type IN ('IN','RET_IN','ADJ') THEN l.qty WHEN v.type IN ('OUT','USE','RET_OUT') THEN -l.qty ELSE 0 END)) AS stock,
            SUM(CASE WHEN v.type = 'IN' THEN l.qty ELSE 0 END) AS inQty,
            SUM(CASE WHEN v.type = 'IN' THEN l.qty * l.unitPrice ELSE 0 END) AS inValue,
            SUM(CASE WHEN v.type = 'OUT' THEN l.qty WHEN v.type = 'RET_IN' THEN -l.qty ELSE 0 END) AS outQty
          FROM voucher_line l JOIN voucher v ON v.id = l.voucherId
          GROUP BY l.productId
        ) s ON s.pid = p.id ORDER BY p.model COLLATE NOCASE
        """,
        (r, p) => r.P = p);

    /// <summary>Một dòng sản phẩm kèm tồn — cập nhật tại chỗ sau khi sửa/nhập/xuất, không tải lại cả lưới.</summary>
    public ProductRow? ProductRow(long id) => Db.QueryRows<Product, ProductRow>(
        """
        SELECT p.*, 1 AS rowMark, c.name AS categoryName,
          COALESCE(s.stock, 0) AS stock, COALESCE(s.inQty, 0) AS inQty,
          COALESCE(s.inValue, 0) AS inValue, COALESCE(s.outQty, 0) AS outQty
        FROM product p
        LEFT JOIN category c ON c.id = p.categoryId
        LEFT JOIN (
          SELECT l.productId AS pid,
            SUM((CASE WHEN v.type IN ('IN','RET_IN','ADJ') THEN l.qty WHEN v.type IN ('OUT','USE','RET_OUT') THEN -l.qty ELSE 0 END)) AS stock,
            SUM(CASE WHEN v.type = 'IN' THEN l.qty ELSE 0 END) AS inQty,
            SUM(CASE WHEN v.type = 'IN' THEN l.qty * l.unitPrice ELSE 0 END) AS inValue,
            SUM(CASE WHEN v.type = 'OUT' THEN l.qty WHEN v.type = 'RET_IN' THEN -l.qty ELSE 0 END) AS outQty
          FROM voucher_line l JOIN voucher v ON v.id = l.voucherId
          GROUP BY l.productId
        ) s ON s.pid = p.id WHERE p.id = @id
        """,
        (r, p) => r.P = p, new { id }).FirstOrDefault();

    /// <summary>
    /// Plain product rows without stock figures, sorted by model.
    /// </summary>
    public List<Product> Products() => Db.Query<Product>("SELECT * FROM product ORDER BY model COLLATE NOCASE");
    /// <summary>
    /// Returns null for an unknown id. FindByScan, SaveVoucher and DeleteProduct act on that null.
    /// </summary>
    public Product? ProductById(long id) => Db.First<Product>("SELECT * FROM product WHERE id = @id", new { id });

    /// <summary>
    /// Lookup used by FindByScan first, and by SaveProduct to reject a code already used by another
    /// product.
    /// </summary>
    public Product? ProductBySku(string sku) => Db.First<Product>(
        "SELECT * FROM product WHERE sku = @sku COLLATE NOCASE LIMIT 1", new { sku });

    /// <summary>
    /// Model names are kept unique case-insensitively by SaveProduct, so this lookup identifies at
    /// most one product in practice.
    /// </summary>
    public Product? ProductByModel(string model) => Db.First<Product>(
        "SELECT * FROM product WHERE model = @model COLLATE NOCASE LIMIT 1", new { model });

    /// <summary>Tra theo mã quét: mã sản phẩm sku, model hoặc SN (bỏ tiền tố DDA:P:/DDA:S: nếu có).</summary>
    public Product? FindByScan(string code)
    {
        // Scanned text may carry surrounding whitespace, so it is trimmed before the prefix check.
        var raw = code.Trim();
        // Each prefix is tested once, in order, without regard to case. For example, "
        // dda:p:DD00012 " becomes "DD00012" before the lookups.
        foreach (var pre in new[] { "DDA:P:", "DDA:S:" })
        {
            if (raw.StartsWith(pre, StringComparison.OrdinalIgnoreCase)) { raw = raw[pre.Length..]; }
        }
        // A code that was only a prefix, or only whitespace, gives no match instead of a query on
        // an empty value.
        if (raw.Length == 0) { return null; }
        // The lookup order sets the priority: product code first, then model, then serial number.
        // A product code wins when the same text also matches a model.
        var byCode = ProductBySku(raw);
        if (byCode != null) { return byCode; }
        var byModel = ProductByModel(raw);
        if (byModel != null) { return byModel; }
        // When the text is a known serial, the product is resolved through the serial's ProductId.
        var sn = SerialFind(raw);
        return sn == null ? null : ProductById(sn.ProductId);
    }

    /// <summary>
    /// Weighted average purchase cost, taken only from IN vouchers. For example, 2 units at 100 and
    /// 1 at 130 give 330 / 3 = 110. With no IN lines, NULLIF turns the zero quantity sum into NULL,
    /// and COALESCE then returns 0. With integer columns, SQLite's integer division truncates the
    /// result.
    /// </summary>
    public long AvgCost(long productId) => Db.Scalar<long>(
        """
        SELECT COALESCE(SUM(l.qty * l.unitPrice) / NULLIF(SUM(l.qty), 0), 0)
        FROM voucher_line l JOIN voucher v ON v.id = l.voucherId
        WHERE v.type = 'IN' AND l.productId = @productId
        """, new { productId });

    /// <summary>Tồn của 1 sản phẩm; <paramref name="excludeVoucherId"/> để bỏ phiếu đang sửa (kiểm tra tồn lúc xuất).</summary>
    public int Stock(long productId, long excludeVoucherId = 0) => Db.Scalar<int>(
        """
        SELECT COALESCE(SUM((CASE WHEN v.type IN ('IN','RET_IN','ADJ') THEN l.qty WHEN v.type IN ('OUT','USE','RET_OUT') THEN -l.qty ELSE 0 END)), 0)
        FROM voucher_line l JOIN voucher v ON v.id = l.voucherId
        WHERE l.productId = @productId AND v.id != @excludeVoucherId
        """, new { productId, excludeVoucherId });

    /// <summary>Đơn giá gần nhất của mặt hàng theo loại phiếu (IN: vốn · OUT: giá bán) — nhớ giá nhập/bán.</summary>
    public long? LastPrice(long productId, string type) => Db.First<long?>(
        """
        SELECT l.unitPrice FROM voucher_line l JOIN voucher v ON v.id = l.voucherId
        WHERE l.productId = @productId AND v.type = @type
        ORDER BY v.date DESC, l.id DESC LIMIT 1
        """, new { productId, type });

    /// <summary>Lịch sử nhập/xuất của 1 sản phẩm (mọi phiếu, mới trước).</summary>
    public List<ProductHistoryRow> ProductHistory(long productId) => Db.Query<ProductHistoryRow>(
        """
        SELECT v.id AS voucherId, v.code, v.type, v.date, pa.name AS partnerName, l.qty, l.unitPrice
        FROM voucher_line l JOIN voucher v ON v.id = l.voucherId
        LEFT JOIN partner pa ON pa.id = v.partnerId
        WHERE l.productId = @productId
        ORDER BY v.date DESC, v.id DESC
        """, new { productId });

    // ── Phiếu ──

    /// <summary>Danh sách phiếu kèm tóm tắt (tiền, vốn, số lượng, đã trả, model, SN).</summary>
    public List<VoucherRow> VoucherRows(long? partnerId = null, long? projectId = null)
    {
        // partnerId takes precedence. When both filters are given, only the partner filter
        // applies, although both values are still passed as parameters.
        var where = partnerId != null ? " WHERE v.partnerId = @partnerId"
            : projectId != null ? " WHERE v.projectId = @projectId" : "";
        // The optional WHERE is spliced in before the ORDER BY, so the list is newest first. Each
        // row also carries the line totals, total cost, quantity, total paid, and the joined
        // models and serials.
        return Db.QueryRows<Voucher, VoucherRow>(
            """
            SELECT v.*, 1 AS rowMark, pa.name AS partnerName, pa.phone AS partnerPhone, pr.name AS projectName,
              COALESCE((SELECT SUM(qty * unitPrice) FROM voucher_line WHERE voucherId = v.id), 0) AS amount,
              COALESCE((SELECT SUM(qty * costPrice) FROM voucher_line WHERE voucherId = v.id), 0) AS cost,
              COALESCE((SELECT SUM(qty) FROM voucher_line WHERE voucherId = v.id), 0) AS totalQty,
              COALESCE((SELECT SUM(amount) FROM payment WHERE voucherId = v.id), 0) AS paid,
              (SELECT GROUP_CONCAT(p.model, ', ') FROM voucher_line l JOIN product p ON p.id = l.productId
                 WHERE l.voucherId = v.id) AS models,
              (SELECT GROUP_CONCAT(s.serial, ' ') FROM line_serial ls JOIN serial s ON s.id = ls.serialId
                 JOIN voucher_line l ON l.id = ls.lineId WHERE l.voucherId = v.id) AS serials
            FROM voucher v
            LEFT JOIN partner pa ON pa.id = v.partnerId
            LEFT JOIN project pr ON pr.id = v.projectId
            """ + where + " ORDER BY v.date DESC, v.id DESC",
            (r, v) => r.V = v, new { partnerId, projectId });
    }

    /// <summary>Một dòng phiếu kèm tóm tắt — cập nhật tại chỗ sau khi sửa/tạo phiếu.</summary>
    public VoucherRow? VoucherRow(long id) => Db.QueryRows<Voucher, VoucherRow>(
        """
        SELECT v.*, 1 AS rowMark, pa.name AS partnerName, pa.phone AS partnerPhone, pr.name AS projectName,
          COALESCE((SELECT SUM(qty * unitPrice) FROM voucher_line WHERE voucherId = v.id), 0) AS amount,
          COALESCE((SELECT SUM(qty * costPrice) FROM voucher_line WHERE voucherId = v.id), 0) AS cost,
          COALESCE((SELECT SUM(qty) FROM voucher_line WHERE voucherId = v.id), 0) AS totalQty,
          COALESCE((SELECT SUM(amount) FROM payment WHERE voucherId = v.id), 0) AS paid,
          (SELECT GROUP_CONCAT(p.model, ', ') FROM voucher_line l JOIN product p ON p.id = l.productId
             WHERE l.voucherId = v.id) AS models,
          (SELECT GROUP_CONCAT(s.serial, ' ') FROM line_serial ls JOIN serial s ON s.id = ls.serialId
             JOIN voucher_line l ON l.id = ls.lineId WHERE l.voucherId = v.id) AS serials
        FROM voucher v
        LEFT JOIN partner pa ON pa.id = v.partnerId
        LEFT JOIN project pr ON pr.id = v.projectId WHERE v.id = @id
        """,
        (r, v) => r.V = v, new { id }).FirstOrDefault();

    /// <summary>
    /// Used by SaveVoucher to load the previous state when editing and to check the referenced
    /// quote.
    /// </summary>
    public Voucher? VoucherById(long id) => Db.First<Voucher>("SELECT * FROM voucher WHERE id = @id", new { id });
    /// <summary>
    /// Case-insensitive lookup that backs the duplicate voucher-code check in SaveVoucher.
    /// </summary>
    public Voucher? VoucherByCode(string code) => Db.First<Voucher>(
        "SELECT * FROM voucher WHERE code = @code COLLATE NOCASE LIMIT 1", new { code });
    /// <summary>
    /// Oldest first, unlike VoucherRows, which lists newest first.
    /// </summary>
    public List<Voucher> Vouchers() => Db.Query<Voucher>("SELECT * FROM voucher ORDER BY date, id");
    /// <summary>
    /// Ordered by id, which is insertion order, so a reloaded voucher keeps its lines in the order
    /// they were saved.
    /// </summary>
    public List<VoucherLine> Lines(long voucherId) => Db.Query<VoucherLine>(
        "SELECT * FROM voucher_line WHERE voucherId = @voucherId ORDER BY id", new { voucherId });

    /// <summary>
    /// Lines joined with the product fields needed to display or print a voucher; a line whose
    /// product row is gone is dropped by the inner join.
    /// </summary>
    public List<LineDetail> LineDetails(long voucherId) => Db.Query<LineDetail>(
        """
        SELECT l.id AS lineId, l.voucherId, l.productId, p.sku, p.model, p.name, p.unit, p.trackSerial,
               p.imagePath, p.warrantyMonths, p.kind, l.qty, l.unitPrice, l.costPrice, l.note
        FROM voucher_line l JOIN product p ON p.id = l.productId
        WHERE l.voucherId = @voucherId ORDER BY l.id
        """, new { voucherId });

    /// <summary>Mọi dòng phiếu kèm kỳ/đối tác/loại hàng — nguồn cho báo cáo.</summary>
    public List<LineFact> LineFacts() => Db.Query<LineFact>(
        """
        SELECT l.id AS lineId, l.voucherId, v.type, v.date, v.partnerId, v.projectId, l.productId, p.categoryId,
               p.model, p.name, l.qty, l.unitPrice, l.costPrice
        FROM voucher_line l JOIN voucher v ON v.id = l.voucherId JOIN product p ON p.id = l.productId
        """);

    // ── SN ──
    public SerialNo? SerialFind(string serial) => Db.First<SerialNo>(
        "SELECT * FROM serial WHERE serial = @serial COLLATE NOCASE LIMIT 1", new { serial });

    /// <summary>
    /// Used by LoadVoucherInput to refill each line's serial list.
    /// </summary>
    public List<string> SerialsOfLine(long lineId) => Db.Query<string>(
        "SELECT s.serial FROM line_serial ls JOIN serial s ON s.id = ls.serialId WHERE ls.lineId = @lineId ORDER BY s.serial",
        new { lineId });

    /// <summary>Loại phiếu cuối cùng đã dùng SN này (bỏ phiếu đang sửa) — trạng thái trong kho.</summary>
    private string? SerialLastType(long serialId, long excludeVoucherId) => Db.First<string>(
        """
        SELECT v.type FROM line_serial ls JOIN voucher_line l ON l.id = ls.lineId JOIN voucher v ON v.id = l.voucherId
        WHERE ls.serialId = @serialId AND v.id != @excludeVoucherId
        ORDER BY v.date DESC, v.id DESC LIMIT 1
        """, new { serialId, excludeVoucherId });

    /// <summary>Danh sách SN của 1 sản phẩm còn trong kho.</summary>
    public List<string> SerialsInStock(long productId, long excludeVoucherId = 0) => Db.Query<string>(
        """
        SELECT s.serial FROM serial s WHERE s.productId = @productId AND (SELECT v.type FROM line_serial ls JOIN voucher_line l ON l.id = ls.lineId JOIN voucher v ON v.id = l.voucherId
         WHERE ls.serialId = s.id AND v.id != @exclude ORDER BY v.date DESC, v.id DESC LIMIT 1) IN ('IN','RET_IN','ADJ') ORDER BY s.serial
        """, new { productId, exclude = excludeVoucherId });

    /// <summary>Những SN đang ở trạng thái ĐÃ BÁN.</summary>
    public List<string> SerialsSold(long productId, long excludeVoucherId = 0) => Db.Query<string>(
        """
        SELECT s.serial FROM serial s WHERE s.productId = @productId AND (SELECT v.type FROM line_serial ls JOIN voucher_line l ON l.id = ls.lineId JOIN voucher v ON v.id = l.voucherId
         WHERE ls.serialId = s.id AND v.id != @exclude ORDER BY v.date DESC, v.id DESC LIMIT 1) = 'OUT' ORDER BY s.serial
        """, new { productId, exclude = excludeVoucherId });

    /// <summary>Danh sách SN của 1 model kèm trạng thái + thao tác cuối.</summary>
    public List<SerialStatus> SerialsOfProduct(long productId) => Db.Query<SerialStatus>(
        """
        SELECT s.id, s.serial, s.productId, p.model, p.name, p.warrantyMonths,
          (SELECT v.type FROM line_serial ls JOIN voucher_line l ON l.id = ls.lineId JOIN voucher v ON v.id = l.voucherId
        WHERE ls.serialId = s.id ORDER BY v.date DESC, v.id DESC LIMIT 1) AS lastType,
          (SELECT v.date FROM line_serial ls JOIN voucher_line l ON l.id = ls.lineId JOIN voucher v ON v.id = l.voucherId
        WHERE ls.serialId = s.id ORDER BY v.date DESC, v.id DESC LIMIT 1) AS lastDate,
          (SELECT pa.name FROM line_serial ls JOIN voucher_line l ON l.id = ls.lineId JOIN voucher v ON v.id = l.voucherId
             LEFT JOIN partner pa ON pa.id = v.partnerId WHERE ls.serialId = s.id ORDER BY v.date DESC, v.id DESC LIMIT 1) AS lastPartner
        FROM serial s JOIN product p ON p.id = s.productId WHERE s.productId = @productId ORDER BY s.serial
        """, new { productId });

    /// <summary>Mọi SN khớp từ khoá kèm trạng thái + thao tác cuối (tối đa 100).</summary>
    public List<SerialStatus> SearchSerials(string q) => Db.Query<SerialStatus>(
        """
        SELECT s.id, s.serial, s.productId, p.model, p.name, p.warrantyMonths,
          (SELECT v.type FROM line_serial ls JOIN voucher_line l ON l.id = ls.lineId JOIN voucher v ON v.id = l.voucherId
        WHERE ls.serialId = s.id ORDER BY v.date DESC, v.id DESC LIMIT 1) AS lastType,
          (SELECT v.date FROM line_serial ls JOIN voucher_line l ON l.id = ls.lineId JOIN voucher v ON v.id = l.voucherId
        WHERE ls.serialId = s.id ORDER BY v.date DESC, v.id DESC LIMIT 1) AS lastDate,
          (SELECT pa.name FROM line_serial ls JOIN voucher_line l ON l.id = ls.lineId JOIN voucher v ON v.id = l.voucherId
             LEFT JOIN partner pa ON pa.id = v.partnerId WHERE ls.serialId = s.id ORDER BY v.date DESC, v.id DESC LIMIT 1) AS lastPartner
        FROM serial s JOIN product p ON p.id = s.productId WHERE s.serial LIKE '%' || @q || '%' ORDER BY s.serial LIMIT 100
        """, new { q });

    /// <summary>Vòng đời một SN qua mọi phiếu, mới trước — hỏi cho KH ("máy tôi đâu rồi") và soát lại lịch sử.</summary>
    public (SerialNo sn, List<SerialMove> moves)? SerialMoves(string serial)
    {
        // Lookup is case-insensitive through SerialFind; null means the serial was never recorded
        // or has been deleted as an orphan.
        var sn = SerialFind(serial);
        if (sn == null) { return null; }
        // Every voucher that linked this serial, with the partner and unit price of each move,
        // newest first.
        var moves = Db.Query<SerialMove>(
            """
            SELECT v.id AS voucherId, v.code, v.type, v.date, pa.name AS partnerName, pa.phone AS partnerPhone, l.unitPrice
            FROM line_serial ls JOIN voucher_line l ON l.id = ls.lineId JOIN voucher v ON v.id = l.voucherId
            LEFT JOIN partner pa ON pa.id = v.partnerId
            WHERE ls.serialId = @id
            ORDER BY v.date DESC, v.id DESC
            """, new { id = sn.Id });
        // Returns the serial row together with its moves so the caller can show both.
        return (sn, moves);
    }

    // ── Thu/chi ──

    public List<Payment> Payments() => Db.Query<Payment>("SELECT * FROM payment ORDER BY date DESC, id DESC");

    /// <summary>
    /// Oldest first, so a voucher's payments read in the order they were made.
    /// </summary>
    public List<Payment> PaymentsOfVoucher(long voucherId) =>
        Db.Query<Payment>("SELECT * FROM payment WHERE voucherId = @voucherId ORDER BY date, id", new { voucherId });

    /// <summary>
    /// Newest first, matching the general Payments listing.
    /// </summary>
    public List<Payment> PaymentsOfPartner(long partnerId) =>
        Db.Query<Payment>("SELECT * FROM payment WHERE partnerId = @partnerId ORDER BY date DESC, id DESC", new { partnerId });

    // ── Chi phí ──

    /// <summary>Mọi chi phí kèm tên loại/đối tác/dự án.</summary>
    public List<ExpenseRow> ExpenseRows() => Db.QueryRows<Expense, ExpenseRow>(
        """
        SELECT e.*, 1 AS rowMark, c.name AS categoryName, pa.name AS partnerName, pr.name AS projectName
        FROM expense e
        LEFT JOIN expense_category c ON c.id = e.categoryId
        LEFT JOIN partner pa ON pa.id = e.partnerId
        LEFT JOIN project pr ON pr.id = e.projectId
        ORDER BY e.date DESC, e.id DESC
        """,
        (r, e) => r.E = e);

    /// <summary>
    /// Oldest first, unlike ExpenseRows.
    /// </summary>
    public List<Expense> Expenses() => Db.Query<Expense>("SELECT * FROM expense ORDER BY date, id");

    /// <summary>
    /// Ordered by sortOrder, then by name. Categories created in SaveExpenseCategory get sortOrder
    /// 50, so they sort among the others by that value.
    /// </summary>
    public List<ExpenseCategory> ExpenseCategories() => Db.Query<ExpenseCategory>(
        "SELECT * FROM expense_category ORDER BY sortOrder, name COLLATE NOCASE");

    /// <summary>
    /// Case-insensitive lookup used for the duplicate check in SaveExpenseCategory and by
    /// ExpenseCategoryId.
    /// </summary>
    public ExpenseCategory? ExpenseCategoryByName(string name) => Db.First<ExpenseCategory>(
        "SELECT * FROM expense_category WHERE name = @name COLLATE NOCASE LIMIT 1", new { name });

    /// <summary>
    /// Resolves a category by name to its id, or null if no such category exists. FinishStocktake
    /// stores that null as the voucher's reason.
    /// </summary>
    public long? ExpenseCategoryId(string name) => ExpenseCategoryByName(name)?.Id;

    // ── Công trình ──

    public List<ProjectRow> ProjectRows() => Db.QueryRows<Project, ProjectRow>(
        """
        SELECT pr.*, 1 AS rowMark, pa.name AS partnerName FROM project pr LEFT JOIN partner pa ON pa.id = pr.partnerId
        ORDER BY CASE pr.status WHEN 'ACTIVE' THEN 0 ELSE 1 END, pr.createdAt DESC
        """,
        (r, p) => r.P = p);

    /// <summary>
    /// Plain project list by name, used where no partner name is needed.
    /// </summary>
    public List<Project> Projects() => Db.Query<Project>("SELECT * FROM project ORDER BY name COLLATE NOCASE");

    /// <summary>
    /// Returns null for an unknown id.
    /// </summary>
    public Project? ProjectById(long id) => Db.First<Project>("SELECT * FROM project WHERE id = @id", new { id });

    /// <summary>
    /// Backs the unique-name check in SaveProject.
    /// </summary>
    public Project? ProjectByName(string name) => Db.First<Project>(
        "SELECT * FROM project WHERE name = @name COLLATE NOCASE LIMIT 1", new { name });

    // ── Bảo hành ──

    /// <summary>Mọi phiếu sửa kèm tên máy (model) và đối tác.</summary>
    public List<RepairRow> RepairRows() => Db.QueryRows<Repair, RepairRow>(
        """
        SELECT r.*, 1 AS rowMark, p.model AS productModel, pa.name AS partnerName, pa.phone AS partnerPhone
        FROM repair r LEFT JOIN product p ON p.id = r.productId LEFT JOIN partner pa ON pa.id = r.partnerId
        ORDER BY r.receivedDate DESC, r.id DESC
        """,
        (r, x) => r.R = x);

    /// <summary>
    /// Oldest received first, the reverse of RepairRows.
    /// </summary>
    public List<Repair> Repairs() => Db.Query<Repair>("SELECT * FROM repair ORDER BY receivedDate");

    /// <summary>
    /// Returns null for an unknown id.
    /// </summary>
    public Repair? RepairById(long id) => Db.First<Repair>("SELECT * FROM repair WHERE id = @id", new { id });

    // ── Kiểm kê ──

    public List<Stocktake> Stocktakes() =>
        Db.Query<Stocktake>("SELECT * FROM stocktake ORDER BY date DESC, id DESC");

    /// <summary>
    /// Used by FinishStocktake, which throws if this returns null.
    /// </summary>
    public Stocktake? StocktakeById(long id) =>
        Db.First<Stocktake>("SELECT * FROM stocktake WHERE id = @id", new { id });

    /// <summary>
    /// Count lines of one stocktake session with product details, sorted by model.
    /// </summary>
    public List<StocktakeLineRow> StocktakeLines(long stocktakeId) => Db.QueryRows<StocktakeLine, StocktakeLineRow>(
        """
        SELECT sl.*, 1 AS rowMark, p.model, p.name, p.unit, p.imagePath FROM stocktake_line sl JOIN product p ON p.id = sl.productId
        WHERE sl.stocktakeId = @stocktakeId ORDER BY p.model COLLATE NOCASE
        """,
        (r, l) => r.L = l, new { stocktakeId });

    // ── Thiết lập ──

    public string? Setting(string key) => Db.First<string>("SELECT value FROM setting WHERE `key` = @key", new { key });

    /// <summary>
    /// INSERT OR REPLACE overwrites the row whose unique key conflicts. It does not go through
    /// Write, so it neither checks CanWrite nor raises Changed; callers use NotifyChanged or
    /// SaveShopInfo.
    /// </summary>
    public void PutSetting(string key, string value) =>
        Db.Execute("INSERT OR REPLACE INTO setting (`key`, value) VALUES (@key, @value)", new { key, value });

    /// <summary>
    /// Dapper maps the two columns to the tuple by position. ToDictionary throws if the table ever
    /// returns the same key twice.
    /// </summary>
    public Dictionary<string, string> Settings() =>
        Db.Query<(string K, string V)>("SELECT `key`, value FROM setting").ToDictionary(x => x.K, x => x.V);

    // ── Số chứng từ tự sinh: {Tiền tố}{YYMM tháng của phiếu}-{TT tăng dần trong tháng} ──

    public string NextSku(string prefix = SkuPrefix)
    {
        // SQLite's LIKE matches the prefix case-insensitively for ASCII letters, so every matching
        // code is at least as long as the prefix and the slice below cannot go out of range.
        var codes = Db.Query<string>("SELECT sku FROM product WHERE sku LIKE @p || '%'", new { p = prefix });
        // Suffixes that are not numbers count as 0. For example, DD00007, DD00012 and DDX give a
        // maximum of 12; with no matches, DefaultIfEmpty makes it 0.
        var max = codes.Select(s => int.TryParse(s[prefix.Length..], out var n) ? n : 0).DefaultIfEmpty(0).Max();
        // Pads the new number to five digits, so 12 becomes DD00013. A number beyond 99999 simply
        // grows longer.
        return prefix + (max + 1).ToString().PadLeft(5, '0');
    }

    /// <summary>Tháng theo giờ địa phương là mốc số phiếu.</summary>
    private static string CodePrefix(string prefix, long date) =>
        prefix + Clock.ToLocal(date).ToString("yyMM", CultureInfo.InvariantCulture) + "-";

    /// <summary>
    /// Shared by the voucher, repair and stocktake code generators. The table name is interpolated
    /// into the SQL, and the prefix is passed as a parameter.
    /// </summary>
    private string NextCode(string table, string prefix)
    {
        // The prefix from CodePrefix includes the month and a trailing dash, so numbering restarts
        // every month.
        var codes = Db.Query<string>($"SELECT code FROM {table} WHERE code LIKE @p || '%'", new { p = prefix });
        // For example, with prefix P the codes P001, P007 and Pabc give a maximum of 7, and the
        // next code is P008. Suffixes that are not numbers count as 0.
        var max = codes.Select(s => int.TryParse(s[prefix.Length..], out var n) ? n : 0).DefaultIfEmpty(0).Max();
        // Three-digit padding; past 999 the number simply gets longer.
        return prefix + (max + 1).ToString().PadLeft(3, '0');
    }

    /// <summary>
    /// The prefix depends on the voucher type through VoucherType.Prefix, and the month comes from
    /// the voucher's own date, not from today.
    /// </summary>
    public string NextVoucherCode(string type, long date) => NextCode("voucher", CodePrefix(VoucherType.Prefix(type), date));

    /// <summary>
    /// Repair codes take their month from the received date passed in.
    /// </summary>
    public string NextRepairCode(long date) => NextCode("repair", CodePrefix("BH", date));

    /// <summary>
    /// CreateStocktake passes the current time, so stocktake codes follow the month of creation.
    /// </summary>
    public string NextStocktakeCode(long date) => NextCode("stocktake", CodePrefix("KK", date));

    // ── Lưu có nghiệp vụ ──

    /// <summary>Lấy hoặc tạo loại hàng theo tên. Tên trống → null.</summary>
    public long? GetOrCreateCategory(string name) => Write<long?>(() =>
    {
        // A name that is blank after trimming gives null, meaning no category, rather than an
        // error.
        var n = name.Trim();
        if (n.Length == 0) { return null; }
        // Reuses a case-insensitive match and inserts only when none exists. Because this runs
        // inside Write, a concurrent duplicate is not possible within this transaction.
        return CategoryByName(n)?.Id ?? Db.Insert("INSERT INTO category (name) VALUES (@n)", new { n });
    });

    /// <summary>Lấy hoặc tạo đối tác theo tên (tên trống → null). Đánh dấu là NCC hoặc KH theo <paramref name="asSupplier"/>.</summary>
    public long? GetOrCreatePartner(string name, string phone, bool? asSupplier) => Write<long?>(() =>
    {
        // A blank name returns null, so the voucher or repair is saved without a partner.
        var n = name.Trim();
        if (n.Length == 0) { return null; }
        // An existing partner is reused. It is changed only to fill a missing phone number or to
        // add a role.
        var existing = PartnerByName(n);
        if (existing != null)
        {
            // Works on a copy so that the comparison below can tell whether anything actually
            // changed.
            var p = existing.Copy();
            // A stored phone number is never overwritten; the phone given here fills it only when
            // it was blank.
            if (string.IsNullOrWhiteSpace(p.Phone)) { p.Phone = phone.Trim(); }
            // Roles are only ever added. asSupplier true adds supplier, false adds customer, and
            // null adds neither.
            p.IsSupplier |= asSupplier == true;
            p.IsCustomer |= asSupplier == false;
            // Writes only when the phone or a role flag changed, so repeated saves with the same
            // partner issue no UPDATE.
            if (p.Phone != existing.Phone || p.IsSupplier != existing.IsSupplier || p.IsCustomer != existing.IsCustomer)
            { UpdatePartner(p); }
            return existing.Id;
        }
        // A new partner gets the trimmed name and phone. Its roles follow asSupplier, so null
        // creates a partner with neither role.
        var np = new Partner { Name = n, Phone = phone.Trim(), IsSupplier = asSupplier == true, IsCustomer = asSupplier == false };
        return InsertPartner(np);
    });

    /// <summary>
    /// Private helper with no Guard of its own; it is only called from inside Write bodies.
    /// </summary>
    private long InsertPartner(Partner p) => Db.Insert(
        """
        INSERT INTO partner (name, phone, address, note, isSupplier, isCustomer, createdAt)
        VALUES (@Name, @Phone, @Address, @Note, @IsSupplier, @IsCustomer, @CreatedAt)
        """, p);

    /// <summary>
    /// Overwrites every editable column from p, including name and address, so p must be a complete
    /// partner, as the copies in the callers are.
    /// </summary>
    private void UpdatePartner(Partner p) => Db.Execute(
        """
        UPDATE partner SET name=@Name, phone=@Phone, address=@Address, note=@Note, isSupplier=@IsSupplier, isCustomer=@IsCustomer
        WHERE id=@Id
        """, p);

    /// <summary>Lưu đối tác (thêm khi Id == 0, ngược lại sửa). Tên trùng đối tác khác → báo lỗi. Trả về Id.</summary>
    public long SavePartner(Partner input) => Write(() =>
    {
        // Copies the input so that trimming does not change the caller's object.
        var p = input.Copy();
        p.Name = p.Name.Trim();
        if (p.Name.Length == 0) { throw new AppException("Tên đối tác không được trống"); }
        var existing = PartnerByName(p.Name);
        // Renaming to a name held by another partner is refused. Keeping one's own name passes
        // because the ids match.
        if (existing != null && existing.Id != p.Id) { throw new AppException($"Đã có đối tác tên \"{p.Name}\""); }
        if (p.Id == 0) { return InsertPartner(p); }
        UpdatePartner(p);
        return p.Id;
    });

    /// <summary>
    /// Deletion is refused while any voucher, payment, expense, project or repair still references
    /// the partner.
    /// </summary>
    public void DeletePartner(long id) => Write(() =>
    {
        // Adds up the references across the five tables in one query; any positive total blocks
        // the delete.
        var used = Db.Scalar<long>(
            """
            SELECT (SELECT COUNT(*) FROM voucher WHERE partnerId = @id) + (SELECT COUNT(*) FROM payment WHERE partnerId = @id)
                 + (SELECT COUNT(*) FROM expense WHERE partnerId = @id) + (SELECT COUNT(*) FROM project WHERE partnerId = @id)
                 + (SELECT COUNT(*) FROM repair WHERE partnerId = @id)
            """, new { id });
        if (used > 0) { throw new AppException("Đối tác đã có phiếu/thanh toán, không xoá được"); }
        Db.Execute("DELETE FROM partner WHERE id = @id", new { id });
    });

    /// <summary>
    /// Same pattern as SavePartner: trim, require a name, reject a case-insensitive duplicate held
    /// by another row, then insert or update.
    /// </summary>
    public long SaveCategory(Category input) => Write(() =>
    {
        var name = input.Name.Trim();
        if (name.Length == 0) { throw new AppException("Tên loại hàng không được trống"); }
        var existing = CategoryByName(name);
        if (existing != null && existing.Id != input.Id) { throw new AppException($"Đã có loại \"{name}\""); }
        if (input.Id == 0) { return Db.Insert("INSERT INTO category (name) VALUES (@name)", new { name }); }
        // The anonymous object's Id member, taken from input.Id, binds to @Id.
        Db.Execute("UPDATE category SET name = @name WHERE id = @Id", new { name, input.Id });
        return input.Id;
    });

    /// <summary>Lưu sản phẩm: trùng model → báo để nhập thêm; trống mã → tự sinh. Trả về Id.</summary>
    public long SaveProduct(Product input) => Write(() =>
    {
        // Model is required, while an empty product code is generated by NextSku.
        var model = input.Model.Trim();
        if (model.Length == 0) { throw new AppException("Model không được trống"); }
        var sku = input.Sku.Trim();
        // The generated code is still checked below, so a code already taken by another product is
        // reported rather than overwritten.
        if (sku.Length == 0) { sku = NextSku(); }
        // Model uniqueness is checked before the code. A duplicate model tells the user to add
        // stock to the existing product instead.
        var byModel = ProductByModel(model);
        if (byModel != null && byModel.Id != input.Id)
        { throw new AppException($"Model \"{model}\" đã có (mã {byModel.Sku}). Nhập thêm vào sản phẩm đó."); }
        var bySku = ProductBySku(sku);
        if (bySku != null && bySku.Id != input.Id) { throw new AppException($"Mã {sku} đã dùng cho model {bySku.Model}"); }
        // Works on a copy, so the caller's object keeps its untrimmed values. CreatedAt comes from
        // the input, and only UpdatedAt is set here.
        var p = input.Copy();
        p.Model = model;
        p.Sku = sku;
        p.Name = p.Name.Trim();
        p.UpdatedAt = Clock.Now;
        // A service product never tracks serials, whatever the input says. SaveVoucher also skips
        // serial handling for services.
        p.TrackSerial = p.TrackSerial && !p.IsService; // dịch vụ không theo dõi SN
        if (p.Id == 0)
        {
            // Insert returns the new row id, which becomes the method's result.
            return Db.Insert(
                """
                INSERT INTO product (sku, model, name, spec, categoryId, unit, imagePath, trackSerial, warrantyMonths, minStock,
                                     salePrice, note, archived, createdAt, updatedAt, kind)
                VALUES (@Sku, @Model, @Name, @Spec, @CategoryId, @Unit, @ImagePath, @TrackSerial, @WarrantyMonths, @MinStock,
                        @SalePrice, @Note, @Archived, @CreatedAt, @UpdatedAt, @Kind)
                """, p);
        }
        Db.Execute(
            """
            UPDATE product SET sku=@Sku, model=@Model, name=@Name, spec=@Spec, categoryId=@CategoryId, unit=@Unit, imagePath=@ImagePath,
              trackSerial=@TrackSerial, warrantyMonths=@WarrantyMonths, minStock=@MinStock, salePrice=@SalePrice, note=@Note,
              archived=@Archived, updatedAt=@UpdatedAt, kind=@Kind
            WHERE id=@Id
            """, p);
        // On update the caller's Id is returned unchanged.
        return p.Id;
    });

    /// <summary>Xoá sản phẩm. Đã có phiếu → chỉ lưu trữ (ngừng dùng) thay vì xoá và trả về false.</summary>
    public bool DeleteProduct(long id) => Write(() =>
    {
        // An id that no longer exists counts as already deleted and returns true.
        if (ProductById(id) == null) { return true; }
        var used = Db.Scalar<long>("SELECT COUNT(*) FROM voucher_line WHERE productId = @id", new { id });
        // A product used on any voucher line is archived instead of deleted, so voucher history
        // keeps its product.
        if (used > 0)
        {
            Db.Execute("UPDATE product SET archived = 1, updatedAt = @now WHERE id = @id", new { id, now = Clock.Now });
            return false;
        }
        Db.Execute("DELETE FROM product WHERE id = @id", new { id });
        return true;
    });

    /// <summary>Lưu phiếu (thêm khi Id == 0, ngược lại sửa) trong một giao dịch: đối tác → phiếu → dòng → SN → thanh toán.
    /// Giá vốn: phiếu nhập lấy đơn giá, phiếu khác lấy bình quân nhập tại thời điểm lưu, dịch vụ bằng 0. Trả về Id.</summary>
    public long SaveVoucher(VoucherInput input) => Write(() =>
    {
        // Type cannot change when editing; that is checked against the stored voucher below.
        var type = input.Type;
        // Lines with quantity 0 are dropped. Negative quantities are kept only for ADJ, where
        // FinishStocktake records shortfalls as negative lines.
        var lines = input.Lines.Where(l => l.Qty != 0 && (type == "ADJ" || l.Qty > 0)).ToList();
        if (lines.Count == 0) { throw new AppException("Phiếu chưa có sản phẩm nào"); }
        // A blank partner name gives a null partnerId. The role flag comes from
        // VoucherType.PartnerIsSupplier for this type.
        var partnerId = GetOrCreatePartner(input.PartnerName, input.PartnerPhone, VoucherType.PartnerIsSupplier(type));
        var code = input.Code.Trim();
        // The generated code takes its month from the voucher date, so a back-dated voucher is
        // numbered within its own month.
        if (code.Length == 0) { code = NextVoucherCode(type, input.Date); }
        var dup = VoucherByCode(code);
        // Saving a voucher under its own existing code passes because the ids match.
        if (dup != null && dup.Id != input.Id) { throw new AppException($"Số phiếu {code} đã tồn tại"); }

        // One timestamp is shared by the edit's UpdatedAt and the quote status update below.
        var now = Clock.Now;
        var id = input.Id;
        // Only QUOTE vouchers carry a status, defaulting to DRAFT when none is given; every other
        // type stores an empty status.
        var voucher = new Voucher
        {
            Code = code, Type = type, Date = input.Date, PartnerId = partnerId,
            ShippingFee = input.ShippingFee, OtherFee = input.OtherFee, Note = input.Note.Trim(),
            ProjectId = input.ProjectId, Discount = input.Discount,
            Status = type == "QUOTE" ? (input.Status.Length == 0 ? "DRAFT" : input.Status) : "",
            RefVoucherId = input.RefVoucherId, ReasonId = input.ReasonId,
        };
        if (id == 0)
        {
            id = Db.Insert(
                """
                INSERT INTO voucher (code, type, date, partnerId, shippingFee, otherFee, note, createdAt, updatedAt,
                                     projectId, discount, status, refVoucherId, reasonId)
                VALUES (@Code, @Type, @Date, @PartnerId, @ShippingFee, @OtherFee, @Note, @CreatedAt, @UpdatedAt,
                        @ProjectId, @Discount, @Status, @RefVoucherId, @ReasonId)
                """, voucher);
        }
        else
        {
            // Editing a voucher that was deleted in the meantime fails instead of inserting it
            // again.
            var old = VoucherById(id) ?? throw new AppException("Phiếu không còn tồn tại");
            if (old.Type != type) { throw new AppException("Không đổi được loại phiếu"); }
            voucher.Id = old.Id;
            // The original creation time is kept, and only UpdatedAt moves.
            voucher.CreatedAt = old.CreatedAt;
            voucher.UpdatedAt = now;
            Db.Execute(
                """
                UPDATE voucher SET code=@Code, type=@Type, date=@Date, partnerId=@PartnerId, shippingFee=@ShippingFee, otherFee=@OtherFee,
                  note=@Note, updatedAt=@UpdatedAt, projectId=@ProjectId, discount=@Discount, status=@Status,
                  refVoucherId=@RefVoucherId, reasonId=@ReasonId
                WHERE id=@Id
                """, voucher);
            // The serial links are removed first because the query selects lines by voucher id;
            // once the lines are deleted, that query would find nothing to unlink.
            UnlinkSerials(old.Id);
            // An edit replaces every line, so line ids change and serials are linked again to the
            // new lines.
            Db.Execute("DELETE FROM voucher_line WHERE voucherId = @id", new { id = old.Id });
            // Existing payments are not changed, except that they follow the voucher to its new
            // partner.
            Db.Execute("UPDATE payment SET partnerId = @partnerId WHERE voucherId = @id", new { partnerId, id = old.Id });
        }

        foreach (var ln in lines)
        {
            // Every line must refer to an existing product; one missing product aborts the whole
            // transaction.
            var product = ProductById(ln.ProductId) ?? throw new AppException("Sản phẩm không tồn tại");
            // Cost price is 0 for services, equals the purchase price on IN vouchers, and is the
            // current AvgCost otherwise. For example, an OUT line for a product averaging 110
            // stores cost 110, whatever its selling price.
            var cost = product.IsService ? 0 : (type == "IN" ? ln.UnitPrice : AvgCost(ln.ProductId));
            var lineId = Db.Insert(
                """
                INSERT INTO voucher_line (voucherId, productId, qty, unitPrice, costPrice, note)
                VALUES (@voucherId, @ProductId, @Qty, @UnitPrice, @cost, @Note)
                """,
                new { voucherId = id, ln.ProductId, ln.Qty, ln.UnitPrice, cost, ln.Note });
            // QUOTE and ADJ vouchers and service products store the line but never touch serials.
            if (type is "QUOTE" or "ADJ" || product.IsService) { continue; }
            // Serials are trimmed and blanks skipped. Duplicates are removed without regard to
            // case, and the first spelling is kept.
            foreach (var sn in ln.SerialList.Select(s => s.Trim()).Where(s => s.Length > 0).DistinctBy(s => s.ToUpperInvariant()))
            {
                var existing = SerialFind(sn);
                // A serial already registered to another product is refused, and the message names
                // the product that owns it.
                if (existing != null && existing.ProductId != ln.ProductId)
                {
                    var owner = ProductById(existing.ProductId)?.Model ?? "?";
                    throw new AppException($"SN {sn} thuộc model {owner}, không phải {product.Model}");
                }
                // The serial's last movement is taken from other vouchers only. For a new voucher,
                // id is its new id, so nothing is excluded in practice.
                var last = existing == null ? null : SerialLastType(existing.Id, id);
                switch (type)
                {
                    // Receiving a serial whose last movement already put it in stock is refused.
                    case "IN" when last != null && VoucherType.StockIn.Contains(last):
                        throw new AppException($"SN {sn} đang có trong kho rồi");
                    // A customer return needs the serial's last movement to be a sale (OUT). An
                    // unknown serial passes.
                    case "RET_IN" when last != null && last != "OUT":
                        throw new AppException($"SN {sn} chưa bán nên không nhận trả được");
                    // Every other type, such as a sale or use, needs the serial's last movement to
                    // be in VoucherType.StockIn. A serial with no history passes.
                    case not ("IN" or "RET_IN") when last != null && !VoucherType.StockIn.Contains(last):
                        throw new AppException($"SN {sn} không còn trong kho (đã bán/xuất)");
                }
                // Unknown serials are registered under this line's product, and known ones reuse
                // their row.
                var serialId = existing?.Id ?? Db.Insert("INSERT INTO serial (serial, productId, note) VALUES (@sn, @pid, '')", new { sn, pid = ln.ProductId });
                // INSERT OR IGNORE skips a link that would violate a unique constraint on the
                // pair.
                Db.Execute("INSERT OR IGNORE INTO line_serial (lineId, serialId) VALUES (@lineId, @serialId)",
                    new { lineId, serialId });
            }
        }
        // Drops serial rows with no remaining link, such as those removed from an edited voucher,
        // so they no longer count as known serials.
        DeleteOrphanSerials();

        // An initial payment is recorded only when the voucher is created and its type allows
        // payment; edits leave payments alone.
        if (input.Id == 0 && VoucherType.HasPayment(type))
        {
            // PaidNow is nullable, and a null or non-positive amount records no payment.
            var paid = input.PaidNow;
            if (paid > 0)
            {
                // The sign from VoucherType.DebtSign chooses RECEIVE when it is positive and PAY
                // otherwise.
                var p = new Payment { Date = input.Date, Type = VoucherType.DebtSign(type) > 0 ? "RECEIVE" : "PAY" };
                p.Amount = paid.Value;
                p.PartnerId = partnerId;
                p.VoucherId = id;
                p.Method = input.PayMethod;
                InsertPayment(p);
            }
        }
        // Xuất theo báo giá → báo giá chuyển "đã chốt".
        if (type == "OUT")
        {
            // Only an OUT voucher that references a QUOTE marks that quote WON; a reference to any
            // other type changes nothing.
            if (input.RefVoucherId is { } r)
            {
                var quote = VoucherById(r);
                if (quote?.Type == "QUOTE")
                {
                    Db.Execute("UPDATE voucher SET status = @s, updatedAt = @now WHERE id = @refId",
                        new { s = "WON", now, refId = r });
                }
            }
        }
        return id;
    });

    /// <summary>Bỏ liên kết SN của các dòng phiếu (khi sửa/xoá phiếu).</summary>
    private void UnlinkSerials(long voucherId) => Db.Execute(
        "DELETE FROM line_serial WHERE lineId IN (SELECT id FROM voucher_line WHERE voucherId = @voucherId)", new { voucherId });

    /// <summary>
    /// Removes every serial not linked to any line, across all products, not just the vouchers
    /// touched here.
    /// </summary>
    private void DeleteOrphanSerials() =>
        Db.Execute("DELETE FROM serial WHERE id NOT IN (SELECT serialId FROM line_serial)");

    /// <summary>
    /// Serial links are removed before the voucher is deleted, and orphaned serials are cleaned up
    /// after.
    /// </summary>
    public void DeleteVoucher(long id) => Write(() =>
    {
        UnlinkSerials(id);
        Db.Execute("DELETE FROM voucher WHERE id = @id", new { id });
        DeleteOrphanSerials();
    });

    /// <summary>Nạp phiếu đã lưu vào dạng nhập để sửa.</summary>
    public VoucherInput? LoadVoucherInput(long id)
    {
        // Unknown id gives null, so callers can tell a deleted voucher from an empty one.
        var v = VoucherById(id);
        if (v == null) { return null; }
        // Partner name and phone come from the current partner record and are blank when the
        // voucher has no partner or the partner is gone.
        var pa = v.PartnerId is { } pid ? PartnerById(pid) : null;
        // Each line carries its linked serials, so saving it back relinks the same serials.
        var lines = Lines(id).Select(l => new LineInput(l.ProductId, l.Qty, l.UnitPrice, SerialsOfLine(l.Id), l.Note)).ToList();
        return new VoucherInput
        {
            Id = v.Id, Code = v.Code, Type = v.Type, Date = v.Date, PartnerName = pa?.Name ?? "", PartnerPhone = pa?.Phone ?? "",
            ShippingFee = v.ShippingFee, OtherFee = v.OtherFee, Note = v.Note, Lines = lines,
            ProjectId = v.ProjectId, Discount = v.Discount, Status = v.Status, RefVoucherId = v.RefVoucherId, ReasonId = v.ReasonId,
        };
    }

    /// <summary>Dựng phiếu mới từ phiếu có sẵn: giữ đối tác/mặt hàng, số mới, ngày hiện tại, ghi chú trống,
    /// liên kết về phiếu gốc. Sang Xuất bán: giữ giảm giá, bỏ SN (xuất sẽ ghi nhận SN riêng).</summary>
    public VoucherInput? DeriveVoucherInput(long fromId, string newType)
    {
        // Builds on the full reload, so a missing source gives null here as well.
        var src = LoadVoucherInput(fromId);
        if (src == null) { return null; }
        // Id 0 and an empty code make SaveVoucher insert a new voucher and generate its code;
        // RefVoucherId points back to the source.
        return src with
        {
            Id = 0, Code = "", Type = newType, Date = Clock.Now, Status = "",
            RefVoucherId = fromId, ShippingFee = 0, OtherFee = 0,
            Discount = newType == "OUT" ? src.Discount : 0,
            Note = "",
            Lines = newType == "OUT"
                ? src.Lines.Select(l => l with { Serials = Array.Empty<string>() }).ToList()
                : src.Lines,
        };
    }

    /// <summary>
    /// Sets the status of any voucher id without checking its type; SaveVoucher does the same when
    /// an OUT voucher closes a quote.
    /// </summary>
    public void SetQuoteStatus(long id, string status) => Write(() =>
        Db.Execute("UPDATE voucher SET status = @status, updatedAt = @now WHERE id = @id",
            new { id, status, now = Clock.Now }));

    /// <summary>Tính lại giá vốn bình quân nhập cho mọi dòng hàng hoá ở phiếu không phải phiếu nhập. Trả về số dòng đã sửa.</summary>
    public int RecalcOutCosts() => Write(() => Db.Execute(
        """
        UPDATE voucher_line SET costPrice = COALESCE((
            SELECT SUM(l2.qty * l2.unitPrice) / NULLIF(SUM(l2.qty), 0)
            FROM voucher_line l2 JOIN voucher v2 ON v2.id = l2.voucherId
            WHERE v2.type = 'IN' AND l2.productId = voucher_line.productId), 0)
        WHERE voucherId IN (SELECT id FROM voucher WHERE type != 'IN')
          AND productId IN (SELECT id FROM product WHERE kind = 'GOODS')
        """));

    /// <summary>Thêm một dòng thu/chi.</summary>
    private long InsertPayment(Payment p) => Db.Insert(
        """
        INSERT INTO payment (date, type, amount, partnerId, voucherId, method, note, createdAt)
        VALUES (@Date, @Type, @Amount, @PartnerId, @VoucherId, @Method, @Note, @CreatedAt)
        """, p);

    /// <summary>
    /// Amounts must be positive. The payment's direction is set by its Type, not by the sign of the
    /// amount.
    /// </summary>
    public long AddPayment(Payment p) => Write(() =>
    {
        if (p.Amount <= 0) { throw new AppException("Số tiền phải > 0"); }
        return InsertPayment(p);
    });

    /// <summary>
    /// Deletes the payment row only; the voucher it belonged to is not changed here.
    /// </summary>
    public void DeletePayment(long id) => Write(() => Db.Execute("DELETE FROM payment WHERE id = @id", new { id }));

    /// <summary>Lưu dòng chi (Id == 0 → thêm; có Id → sửa), trả về Id.</summary>
    public long SaveExpense(Expense e) => Write(() =>
    {
        // Same positive-amount rule as AddPayment.
        if (e.Amount <= 0) { throw new AppException("Số tiền phải > 0"); }
        if (e.Id == 0)
        {
            return Db.Insert(
                """
                INSERT INTO expense (date, categoryId, amount, partnerId, projectId, note, imagePath, createdAt)
                VALUES (@Date, @CategoryId, @Amount, @PartnerId, @ProjectId, @Note, @ImagePath, @CreatedAt)
                """, e);
        }
        // The update keeps createdAt; every other column is overwritten from e.
        Db.Execute(
            """
            UPDATE expense SET date=@Date, categoryId=@CategoryId, amount=@Amount, partnerId=@PartnerId, projectId=@ProjectId,
              note=@Note, imagePath=@ImagePath WHERE id=@Id
            """, e);
        return e.Id;
    });

    /// <summary>
    /// Deletes the expense row with no reference checks.
    /// </summary>
    public void DeleteExpense(long id) => Write(() => Db.Execute("DELETE FROM expense WHERE id = @id", new { id }));

    public long SaveExpenseCategory(ExpenseCategory c) => Write(() =>
    {
        // Trim, require a name, and reject a case-insensitive duplicate held by another category.
        var name = c.Name.Trim();
        if (name.Length == 0) { throw new AppException("Tên loại chi phí không được trống"); }
        var existing = ExpenseCategoryByName(name);
        if (existing != null && existing.Id != c.Id) { throw new AppException($"Đã có loại \"{name}\""); }
        // System categories cannot be renamed. The check applies only to existing rows, so a new
        // row is never refused for this reason.
        if (c.Id != 0 && c.System) { throw new AppException("Loại hệ thống không đổi tên được"); }
        // New categories are always non-system and get sortOrder 50.
        if (c.Id == 0) { return Db.Insert("INSERT INTO expense_category (name, sortOrder, system) VALUES (@name, 50, 0)", new { name }); }
        Db.Execute("UPDATE expense_category SET name = @name WHERE id = @Id", new { name, c.Id });
        return c.Id;
    });

    /// <summary>
    /// System categories can never be deleted.
    /// </summary>
    public void DeleteExpenseCategory(ExpenseCategory c) => Write(() =>
    {
        if (c.System) { throw new AppException("Loại hệ thống không xoá được"); }
        // A category counts as used when an expense references it or a voucher uses it as its
        // reason. The whole object c supplies @Id.
        var used = Db.Scalar<long>("SELECT (SELECT COUNT(*) FROM expense WHERE categoryId = @Id) + (SELECT COUNT(*) FROM voucher WHERE reasonId = @Id)", c);
        if (used > 0) { throw new AppException($"Loại \"{c.Name}\" đang được dùng, không xoá được"); }
        Db.Execute("DELETE FROM expense_category WHERE id = @Id", c);
    });

    /// <summary>Lưu công trình (thêm khi Id == 0, ngược lại sửa). Tên trùng công trình khác → báo lỗi. Trả về Id.</summary>
    public long SaveProject(Project input) => Write(() =>
    {
        // Same pattern as SavePartner: copy, trim, require a name, and reject a duplicate held by
        // another project.
        var p = input.Copy();
        p.Name = p.Name.Trim();
        if (p.Name.Length == 0) { throw new AppException("Tên công trình không được trống"); }
        var existing = ProjectByName(p.Name);
        if (existing != null && existing.Id != p.Id) { throw new AppException($"Đã có công trình \"{p.Name}\""); }
        if (p.Id == 0)
        {
            // Insert returns the new id as the result.
            return Db.Insert(
                """
                INSERT INTO project (name, partnerId, contractValue, status, startDate, endDate, note, createdAt)
                VALUES (@Name, @PartnerId, @ContractValue, @Status, @StartDate, @EndDate, @Note, @CreatedAt)
                """, p);
        }
        // Every editable column is overwritten; createdAt is left unchanged.
        Db.Execute(
            """
            UPDATE project SET name=@Name, partnerId=@PartnerId, contractValue=@ContractValue, status=@Status,
              startDate=@StartDate, endDate=@EndDate, note=@Note WHERE id=@Id
            """, p);
        return p.Id;
    });

    /// <summary>Xoá công trình: phiếu đã lập vào công trình này (nếu có) thì bỏ liên kết về "chưa gán" (SET NULL bằng SQL).</summary>
    public void DeleteProject(long id) => Write(() =>
    {
        // Vouchers referencing the project are detached first, so deleting the project leaves them
        // with no project.
        Db.Execute("UPDATE voucher SET projectId = NULL WHERE projectId = @id", new { id });
        Db.Execute("DELETE FROM project WHERE id = @id", new { id });
    });

    /// <summary>Lưu phiếu sửa (thêm khi Id == 0, ngược lại sửa). Tên khách lạ → tạo đối tác. Trả về Id.</summary>
    public long SaveRepair(Repair r, string partnerName, string partnerPhone) => Write(() =>
    {
        // A non-blank customer name creates or reuses a partner marked as customer. A blank name
        // gives a null partner.
        var partnerId = GetOrCreatePartner(partnerName, partnerPhone, string.IsNullOrWhiteSpace(partnerName) ? null : false);
        var p = r.Copy();
        p.Code = p.Code.Trim();
        // The generated code takes its month from the received date.
        if (p.Code.Length == 0) { p.Code = NextRepairCode(p.ReceivedDate); }
        p.PartnerId = partnerId;
        // Serial is stored as plain trimmed text and is not checked against the serial table.
        p.Serial = p.Serial.Trim();
        p.UpdatedAt = Clock.Now;
        if (p.Id == 0)
        {
            return Db.Insert(
                """
                INSERT INTO repair (code, serial, productId, deviceName, partnerId, receivedDate, issue, diagnosis, status, inWarranty,
                                    cost, charge, returnedDate, note, imagePath, createdAt, updatedAt)
                VALUES (@Code, @Serial, @ProductId, @DeviceName, @PartnerId, @ReceivedDate, @Issue, @Diagnosis, @Status, @InWarranty,
                        @Cost, @Charge, @ReturnedDate, @Note, @ImagePath, @CreatedAt, @UpdatedAt)
                """, p);
        }
        Db.Execute(
            """
            UPDATE repair SET code=@Code, serial=@Serial, productId=@ProductId, deviceName=@DeviceName, partnerId=@PartnerId,
              receivedDate=@ReceivedDate, issue=@Issue, diagnosis=@Diagnosis, status=@Status, inWarranty=@InWarranty, cost=@Cost,
              charge=@Charge, returnedDate=@ReturnedDate, note=@Note, imagePath=@ImagePath, updatedAt=@UpdatedAt
            WHERE id=@Id
            """, p);
        // On update the caller's Id is returned.
        return p.Id;
    });

    /// <summary>
    /// Deletes the repair row with no reference checks.
    /// </summary>
    public void DeleteRepair(long id) => Write(() => Db.Execute("DELETE FROM repair WHERE id = @id", new { id }));

    // ── Kiểm kê ──

    /// <summary>Tạo phiên kiểm kê mới: mã tự sinh, trạng thái mở, chưa có dòng đếm. Trả về Id.</summary>
    public long CreateStocktake(string note = "") => Write(() =>
    {
        // The same timestamp is used for the code's month, the session date and createdAt.
        var now = Clock.Now;
        // Returns the new session id. The session starts Open, with no lines and no adjustment
        // voucher.
        return Db.Insert(
            "INSERT INTO stocktake (code, date, status, note, adjVoucherId, createdAt) VALUES (@code, @now, @s, @note, NULL, @now)",
            new { code = NextStocktakeCode(now), now, s = StocktakeStatus.Open, note });
    });

    /// <summary>Đếm một sản phẩm: cộng vào số đếm, hoặc đặt thẳng giá trị.</summary>
    public void CountStock(long stocktakeId, long productId, int add = 1, int? setTo = null) => Write(() =>
    {
        // At most one line per product is expected in a session; the first scan creates it.
        var line = Db.First<StocktakeLine>(
            "SELECT * FROM stocktake_line WHERE stocktakeId = @stocktakeId AND productId = @productId", new { stocktakeId, productId });
        if (line == null)
        {
            // The first count snapshots the current system stock into systemQty. The counted value
            // is setTo, or add when setTo is null, and it is not floored at zero.
            Db.Execute(
                "INSERT INTO stocktake_line (stocktakeId, productId, systemQty, countedQty) VALUES (@stocktakeId, @productId, @sys, @c)",
                new { stocktakeId, productId, sys = Stock(productId), c = setTo ?? add });
        }
        else
        {
            // Later counts either replace the value or add to it, floored at 0. For example,
            // counted 3 with add -5 gives max(-2, 0) = 0.
            Db.Execute("UPDATE stocktake_line SET countedQty = @c WHERE id = @Id", new { c = Math.Max(setTo ?? line.CountedQty + add, 0), line.Id });
        }
    });

    /// <summary>Xoá hẳn một dòng kiểm — bỏ một mã nhỡ quét vào phiên.</summary>
    public void DeleteStocktakeLine(long lineId) => Write(() =>
        Db.Execute("DELETE FROM stocktake_line WHERE id = @lineId", new { lineId }));

    /// <summary>
    /// Deletes the session row; any adjustment voucher already created is not touched here.
    /// </summary>
    public void DeleteStocktake(long id) => Write(() => Db.Execute("DELETE FROM stocktake WHERE id = @id", new { id }));

    /// <summary>Chốt phiên: các dòng lệch so với tồn gộp vào một phiếu điều chỉnh theo giá vốn bình quân.
    /// Trả về Id phiếu điều chỉnh (hoặc null nếu không lệch).</summary>
    public long? FinishStocktake(long stocktakeId) => Write(() =>
    {
        // A missing or already finished session is refused, so one session never produces two
        // adjustments.
        var st = StocktakeById(stocktakeId) ?? throw new AppException("Phiên kiểm kê không tồn tại");
        if (st.Status == StocktakeStatus.Done) { throw new AppException("Phiên đã chốt"); }
        // The difference is taken against live stock at finish time, not against the saved
        // systemQty. For example, counted 8 with stock 10 gives an ADJ line of -2 at average cost.
        var lines = Db.Query<StocktakeLine>("SELECT * FROM stocktake_line WHERE stocktakeId = @stocktakeId", new { stocktakeId })
            .Select(l => (l, diff: l.CountedQty - Stock(l.ProductId)))
            .Where(x => x.diff != 0)
            .Select(x => new LineInput(x.l.ProductId, x.diff, AvgCost(x.l.ProductId), null, ""))
            .ToList();
        // The nested SaveVoucher runs inside this transaction, and Changed fires once when this
        // outer write returns. With no differences, no voucher is created.
        long? adjId = lines.Count == 0 ? null : SaveVoucher(new VoucherInput
        {
            Type = "ADJ", Date = Clock.Now, Lines = lines, Note = $"Kiểm kê {st.Code}",
            ReasonId = ExpenseCategoryId("Hao hụt kiểm kê"),
        });
        // The session is closed even when nothing differed; adjVoucherId is then null.
        Db.Execute("UPDATE stocktake SET status = @s, adjVoucherId = @adjId WHERE id = @stocktakeId",
            new { s = StocktakeStatus.Done, adjId, stocktakeId });
        return adjId;
    });

    // ── Thông tin cửa hàng + TK ngân hàng (VietQR) ──

    public ShopInfo ShopInfo()
    {
        // All settings are read once, and missing keys fall back to the defaults of a new
        // ShopInfo.
        var s = Settings();
        string Get(string k, string def) => s.TryGetValue(k, out var v) ? v : def;
        // A fresh ShopInfo supplies each property's default value.
        var d = new ShopInfo();
        return new ShopInfo
        {
            Name = Get("shop_name", d.Name), Phone = Get("shop_phone", d.Phone), Address = Get("shop_address", d.Address),
            BankBin = Get("bank_bin", d.BankBin), BankAccount = Get("bank_account", d.BankAccount),
            BankHolder = Get("bank_holder", d.BankHolder), InvoiceNote = Get("invoice_note", d.InvoiceNote),
            Logo = Get("shop_logo", d.Logo),
        };
    }

    /// <summary>Lưu thông tin cửa hàng: số TK bỏ dấu cách, mọi giá trị được cắt khoảng trắng hai đầu.</summary>
    public void SaveShopInfo(ShopInfo s)
    {
        // The transaction is opened directly instead of through Write, so neither the CanWrite
        // check nor the depth counter applies here.
        Db.InTransaction(() =>
        {
            // The account number has its spaces removed before the common trimming.
            var pairs = new Dictionary<string, string>
            {
                ["shop_name"] = s.Name, ["shop_phone"] = s.Phone, ["shop_address"] = s.Address,
                ["bank_bin"] = s.BankBin, ["bank_account"] = s.BankAccount.Replace(" ", ""),
                ["bank_holder"] = s.BankHolder, ["invoice_note"] = s.InvoiceNote,
                ["shop_logo"] = s.Logo,
            };
            // Each value is trimmed as it is stored, and the upsert replaces the existing key.
            foreach (var (k, v) in pairs) { PutSetting(k, v.Trim()); }
        });
        // Listeners are notified after the transaction returns, and only if it did not throw.
        Changed?.Invoke();
    }
}
