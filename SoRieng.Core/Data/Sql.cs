/*
 * Builds reusable SQL text that turns voucher lines into stock, money and serial-tracking figures.
 * Stock follows one sign rule: lines of IN, RET_IN and ADJ vouchers add their quantity, OUT, USE
 * and RET_OUT lines subtract it, and any other type counts zero, so a product's stock is the sum
 * of these signed quantities. The product, voucher and partner queries return their base table's
 * columns plus a constant rowMark of 1 and rollups from correlated subqueries or a grouped join.
 * COALESCE turns "no rows" into 0. The serial queries pick a serial's latest movement by voucher
 * date, then by voucher id.
 */
namespace SoRieng.Core.Data;

/// <summary>Classification discriminators + reusable SQL fragments.</summary>
internal static class Sql
{
    // tồn = Σin − Σout
    public const string StockExpr =
        "(CASE WHEN v.type IN ('IN','RET_IN','ADJ') THEN l.qty WHEN v.type IN ('OUT','USE','RET_OUT') THEN -l.qty ELSE 0 END)";

    // a voucher's money value = Σ qty × unitPrice of its lines
    public const string AmountSub =
        "COALESCE((SELECT SUM(qty * unitPrice) FROM voucher_line WHERE voucherId = v.id), 0)";

    // rows are the product list, annotated with the rollup columns.
    public const string ProductRows =
        "SELECT p.*, 1 AS rowMark, c.name AS categoryName,\n" +
        "  COALESCE(s.stock, 0) AS stock, COALESCE(s.inQty, 0) AS inQty,\n" +
        "  COALESCE(s.inValue, 0) AS inValue, COALESCE(s.outQty, 0) AS outQty\n" +
        "FROM product p\n" +
        "LEFT JOIN category c ON c.id = p.categoryId\n" +
        "LEFT JOIN (\n" +
        "  SELECT l.productId AS pid,\n" +
        "    SUM((CASE WHEN v.type IN ('IN','RET_IN','ADJ') THEN l.qty WHEN v.type IN ('OUT','USE','RET_OUT') THEN -l.qty ELSE 0 END)) AS stock,\n" +
        "    SUM(CASE WHEN v.type = 'IN' THEN l.qty ELSE 0 END) AS inQty,\n" +
        "    SUM(CASE WHEN v.type = 'IN' THEN l.qty * l.unitPrice ELSE 0 END) AS inValue,\n" +
        "    SUM(CASE WHEN v.type = 'OUT' THEN l.qty WHEN v.type = 'RET_IN' THEN -l.qty ELSE 0 END) AS outQty\n" +
        "  FROM voucher_line l JOIN voucher v ON v.id = l.voucherId\n" +
        "  GROUP BY l.productId\n" +
        ") s ON s.pid = p.id";

    /// <summary>
    /// Every rollup is a correlated subquery on the current voucher. A voucher with no lines gets
    /// amount, cost and totalQty of 0, and paid is 0 when it has no payments, while models and
    /// serials stay NULL. Example: lines of 2 × 100 and 3 × 50 give amount 350 and totalQty 5. A
    /// product that appears on two lines shows its model twice in models.
    /// </summary>
    public const string VoucherRows =
        "SELECT v.*, 1 AS rowMark, pa.name AS partnerName, pa.phone AS partnerPhone, pr.name AS projectName,\n" +
        "  COALESCE((SELECT SUM(qty * unitPrice) FROM voucher_line WHERE voucherId = v.id), 0) AS amount,\n" +
        "  COALESCE((SELECT SUM(qty * costPrice) FROM voucher_line WHERE voucherId = v.id), 0) AS cost,\n" +
        "  COALESCE((SELECT SUM(qty) FROM voucher_line WHERE voucherId = v.id), 0) AS totalQty,\n" +
        "  COALESCE((SELECT SUM(amount) FROM payment WHERE voucherId = v.id), 0) AS paid,\n" +
        "  (SELECT GROUP_CONCAT(p.model, ', ') FROM voucher_line l JOIN product p ON p.id = l.productId\n" +
        "     WHERE l.voucherId = v.id) AS models,\n" +
        "  (SELECT GROUP_CONCAT(s.serial, ' ') FROM line_serial ls JOIN serial s ON s.id = ls.serialId\n" +
        "     JOIN voucher_line l ON l.id = ls.lineId WHERE l.voucherId = v.id) AS serials\n" +
        "FROM voucher v\n" +
        "LEFT JOIN partner pa ON pa.id = v.partnerId\n" +
        "LEFT JOIN project pr ON pr.id = v.projectId";

    /// <summary>
    /// buyAmount and sellAmount sum the lines of IN and OUT vouchers, with no discount or returns
    /// taken off. balance signs each voucher +1 for OUT and RET_OUT, −1 for IN and RET_IN and 0
    /// otherwise, and multiplies that by its line total minus its discount. It then subtracts
    /// RECEIVE payments and adds PAY payments. Example: an OUT voucher of 1000 with discount 100
    /// adds 900, and a RECEIVE payment of 400 leaves a balance of 500.
    /// </summary>
    public const string PartnerRows =
        "SELECT pa.*, 1 AS rowMark,\n" +
        "  COALESCE((SELECT SUM(l.qty * l.unitPrice) FROM voucher v JOIN voucher_line l ON l.voucherId = v.id\n" +
        "            WHERE v.partnerId = pa.id AND v.type = 'IN'), 0) AS buyAmount,\n" +
        "  COALESCE((SELECT SUM(l.qty * l.unitPrice) FROM voucher v JOIN voucher_line l ON l.voucherId = v.id\n" +
        "            WHERE v.partnerId = pa.id AND v.type = 'OUT'), 0) AS sellAmount,\n" +
        "  (SELECT COUNT(*) FROM voucher v WHERE v.partnerId = pa.id) AS voucherCount,\n" +
        // công nợ = Σ (OUT + RET_OUT − IN − RET_IN, net of discount) − Σ thu (RECEIVE) + Σ chi (PAY)
        "  COALESCE((SELECT SUM(\n" +
        "      (CASE WHEN v.type IN ('OUT','RET_OUT') THEN 1 WHEN v.type IN ('IN','RET_IN') THEN -1 ELSE 0 END)\n" +
        "      * (COALESCE((SELECT SUM(qty * unitPrice) FROM voucher_line WHERE voucherId = v.id), 0) - v.discount))\n" +
        "    FROM voucher v WHERE v.partnerId = pa.id), 0)\n" +
        "  - COALESCE((SELECT SUM(amount) FROM payment WHERE partnerId = pa.id AND type = 'RECEIVE'), 0)\n" +
        "  + COALESCE((SELECT SUM(amount) FROM payment WHERE partnerId = pa.id AND type = 'PAY'), 0) AS balance\n" +
        "FROM partner pa";

    public const string LineDetails =
        "SELECT l.id AS lineId, l.voucherId, l.productId, p.sku, p.model, p.name, p.unit, p.trackSerial,\n" +
        "       p.imagePath, p.warrantyMonths, p.kind, l.qty, l.unitPrice, l.costPrice, l.note\n" +
        "FROM voucher_line l JOIN product p ON p.id = l.productId\n" +
        "WHERE l.voucherId = @voucherId ORDER BY l.id";

    // line-level facts for analytics
    public const string LineFacts =
        "SELECT l.id AS lineId, l.voucherId, v.type, v.date, v.partnerId, v.projectId, l.productId, p.categoryId,\n" +
        "       p.model, p.name, l.qty, l.unitPrice, l.costPrice\n" +
        "FROM voucher_line l JOIN voucher v ON v.id = l.voucherId JOIN product p ON p.id = l.productId";

    /// <summary>
    /// Shared tail that picks a serial's most recent movement: the later date comes first, and ties
    /// go to the higher voucher id. It refers to the outer alias s, so it only works inside a
    /// subquery over serial s.
    /// </summary>
    private const string LastMove =
        "FROM line_serial ls JOIN voucher_line l ON l.id = ls.lineId JOIN voucher v ON v.id = l.voucherId\n" +
        "WHERE ls.serialId = s.id ORDER BY v.date DESC, v.id DESC LIMIT 1";
    /// <summary>
    /// lastType, lastDate and lastPartner use the same ordering, so they describe the same
    /// movement. The partner join is LEFT, so a voucher without a partner yields a NULL name. A
    /// serial with no movements gets NULL in all three columns.
    /// </summary>
    public const string SerialStatus =
        "SELECT s.id, s.serial, s.productId, p.model, p.name, p.warrantyMonths,\n" +
        $"  (SELECT v.type {LastMove}) AS lastType,\n" +
        $"  (SELECT v.date {LastMove}) AS lastDate,\n" +
        $"  (SELECT pa.name FROM line_serial ls JOIN voucher_line l ON l.id = ls.lineId JOIN voucher v ON v.id = l.voucherId\n" +
        $"     LEFT JOIN partner pa ON pa.id = v.partnerId WHERE ls.serialId = s.id ORDER BY v.date DESC, v.id DESC LIMIT 1) AS lastPartner\n" +
        "FROM serial s JOIN product p ON p.id = s.productId";

    // last movement type for a serial, excluding a given voucher
    public const string SerialLastTypeSub =
        "(SELECT v.type FROM line_serial ls JOIN voucher_line l ON l.id = ls.lineId JOIN voucher v ON v.id = l.voucherId\n" +
        " WHERE ls.serialId = s.id AND v.id != @exclude ORDER BY v.date DESC, v.id DESC LIMIT 1)";

}

/// <summary>Stocktake (kiểm kho) header status discriminators.</summary>
public static class StocktakeStatus
{
    public const string Open = "OPEN";
    public const string Done = "DONE";
}
