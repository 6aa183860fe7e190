using System.Data;
using Dapper;
using Microsoft.Data.Sqlite;

namespace SoRieng.Core.Data;

/// <summary>
/// Kết nối SQLite mã hoá (SQLite3 Multiple Ciphers). Khoá đặt ngay khi mở; file mở sai khoá báo
/// "file is not a database" ở lệnh đọc đầu tiên. Lần đầu mở một file mới thì tạo lược đồ.
/// </summary>
public sealed class Db : IDisposable
{
    /// <summary>
    /// Runs once before the first Open, so the native SQLite bundle is registered before any
    /// connection is created.
    /// </summary>
    static Db() => SQLitePCL.Batteries_V2.Init();

    private readonly SqliteConnection _conn;
    /// <summary>
    /// Non-null only inside InTransaction. Every command passes it because Microsoft.Data.Sqlite
    /// rejects a command on a connection with a pending transaction unless the command carries that
    /// transaction.
    /// </summary>
    private SqliteTransaction? _tx;

    private Db(SqliteConnection conn) { _conn = conn; }

    /// <summary>Mở (hoặc tạo) file; <paramref name="key"/> null ⇒ file không mã hoá.</summary>
    public static Db Open(string path, string? key)
    {
        // Pooling is off so that Dispose really closes the file; a pooled connection would keep it
        // open after the Db is gone.
        var cs = new SqliteConnectionStringBuilder { DataSource = path, Pooling = false, Password = key ?? "" };
        var conn = new SqliteConnection(cs.ToString());
        var db = new Db(conn);
        try
        {
            conn.Open();
            // The schema is idempotent (IF NOT EXISTS, and the seed goes only into an empty
            // expense_category), so it runs on every open. If all expense categories are deleted,
            // the three defaults come back on the next open. It also turns foreign_keys on, which
            // SQLite keeps per connection and which the CASCADE and SET NULL rules need. With a
            // wrong key this is the first read, so the failure shows up here.
            db.Execute(Schema);
        }
        catch
        {
            // Any failure closes the connection so a bad key or path leaves no open handle. The
            // caller still gets the original exception.
            db.Dispose();
            throw;
        }
        return db;
    }

    /// <summary>Đổi khoá mã hoá của file đang mở; null ⇒ bỏ mã hoá.</summary>
    public void Rekey(string? key)
    {
        var quoted = _conn.ExecuteScalar<string>("SELECT quote($key)", new { key = key ?? "" });
        _conn.Execute("PRAGMA rekey = " + quoted);
    }

    public List<T> Query<T>(string sql, object? param = null) => _conn.Query<T>(sql, param, _tx).AsList();

    /// <summary>Cột trước "1 AS rowMark" vào thực thể, từ rowMark trở đi vào dòng, rồi <paramref name="join"/> ghép hai phần.</summary>
    public List<TRow> QueryRows<TEntity, TRow>(string sql, Action<TRow, TEntity> join, object? param = null) =>
        _conn.Query<TEntity, TRow, TRow>(sql, (e, r) => { join(r, e); return r; }, param, _tx, splitOn: "rowMark").AsList();

    /// <summary>
    /// Returns default(T) when no row matches.
    /// </summary>
    public T? First<T>(string sql, object? param = null) => _conn.QueryFirstOrDefault<T>(sql, param, _tx);

    /// <summary>
    /// No row or a NULL value gives default(T) despite the non-nullable return type.
    /// </summary>
    public T Scalar<T>(string sql, object? param = null) => _conn.ExecuteScalar<T>(sql, param, _tx)!;

    /// <summary>Chạy INSERT, trả về id dòng mới.</summary>
    public long Insert(string sql, object? param = null)
    {
        _conn.Execute(sql, param, _tx);
        // last_insert_rowid is per connection, so it must run on this connection right after the
        // INSERT, before any other insert.
        return _conn.ExecuteScalar<long>("SELECT last_insert_rowid()", transaction: _tx);
    }

    public int Execute(string sql, object? param = null) => _conn.Execute(sql, param, _tx);

    /// <summary>Chạy trong một giao dịch; gọi lồng nhau thì nhập vào giao dịch ngoài cùng.</summary>
    public T InTransaction<T>(Func<T> work)
    {
        // A nested call joins the outer transaction and never commits itself. An exception that
        // reaches the outer call rolls back all of the outer work.
        if (_tx != null) { return work(); }
        _tx = _conn.BeginTransaction();
        try
        {
            var result = work();
            _tx.Commit();
            return result;
        }
        catch
        {
            _tx.Rollback();
            throw;
        }
        finally
        {
            _tx.Dispose();
            // Cleared even when commit or rollback throws, so the next call starts a new
            // transaction.
            _tx = null;
        }
    }

    /// <summary>
    /// Wraps the action so both overloads share one nesting rule.
    /// </summary>
    public void InTransaction(Action work) => InTransaction<int>(() => { work(); return 0; });

    public void Dispose() => _conn.Dispose();

    /// <summary>Lược đồ: mọi bảng/cột mà Repo dùng. Xoá phiếu/phiên kiểm kê thì dòng đi theo.</summary>
    private const string Schema =
        """
        PRAGMA foreign_keys = ON;
        CREATE TABLE IF NOT EXISTS category (
          id INTEGER PRIMARY KEY, name TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS partner (
          id INTEGER PRIMARY KEY, name TEXT NOT NULL, phone TEXT NOT NULL DEFAULT '', address TEXT NOT NULL DEFAULT '',
          note TEXT NOT NULL DEFAULT '', isSupplier INTEGER NOT NULL DEFAULT 0, isCustomer INTEGER NOT NULL DEFAULT 0,
          createdAt INTEGER NOT NULL DEFAULT 0);
        CREATE TABLE IF NOT EXISTS product (
          id INTEGER PRIMARY KEY, sku TEXT NOT NULL, model TEXT NOT NULL, name TEXT NOT NULL DEFAULT '',
          spec TEXT NOT NULL DEFAULT '', categoryId INTEGER REFERENCES category(id) ON DELETE SET NULL,
          unit TEXT NOT NULL DEFAULT '', imagePath TEXT NOT NULL DEFAULT '', trackSerial INTEGER NOT NULL DEFAULT 0,
          warrantyMonths INTEGER NOT NULL DEFAULT 0, minStock INTEGER NOT NULL DEFAULT 0, salePrice INTEGER NOT NULL DEFAULT 0,
          note TEXT NOT NULL DEFAULT '', archived INTEGER NOT NULL DEFAULT 0, createdAt INTEGER NOT NULL DEFAULT 0,
          updatedAt INTEGER NOT NULL DEFAULT 0, kind TEXT NOT NULL DEFAULT 'GOODS');
        CREATE TABLE IF NOT EXISTS project (
          id INTEGER PRIMARY KEY, name TEXT NOT NULL, partnerId INTEGER REFERENCES partner(id),
          contractValue INTEGER NOT NULL DEFAULT 0, status TEXT NOT NULL DEFAULT 'ACTIVE', startDate INTEGER, endDate INTEGER,
          note TEXT NOT NULL DEFAULT '', createdAt INTEGER NOT NULL DEFAULT 0);
        CREATE TABLE IF NOT EXISTS expense_category (
          id INTEGER PRIMARY KEY, name TEXT NOT NULL, sortOrder INTEGER NOT NULL DEFAULT 50, system INTEGER NOT NULL DEFAULT 0);
        CREATE TABLE IF NOT EXISTS voucher (
          id INTEGER PRIMARY KEY, code TEXT NOT NULL, type TEXT NOT NULL, date INTEGER NOT NULL,
          partnerId INTEGER REFERENCES partner(id), shippingFee INTEGER NOT NULL DEFAULT 0, otherFee INTEGER NOT NULL DEFAULT 0,
          note TEXT NOT NULL DEFAULT '', createdAt INTEGER NOT NULL DEFAULT 0, updatedAt INTEGER NOT NULL DEFAULT 0,
          projectId INTEGER REFERENCES project(id) ON DELETE SET NULL, discount INTEGER NOT NULL DEFAULT 0, status TEXT NOT NULL DEFAULT '',
          refVoucherId INTEGER, reasonId INTEGER REFERENCES expense_category(id));
        CREATE TABLE IF NOT EXISTS voucher_line (
          id INTEGER PRIMARY KEY, voucherId INTEGER NOT NULL REFERENCES voucher(id) ON DELETE CASCADE,
          productId INTEGER NOT NULL REFERENCES product(id), qty INTEGER NOT NULL, unitPrice INTEGER NOT NULL DEFAULT 0,
          costPrice INTEGER NOT NULL DEFAULT 0, note TEXT NOT NULL DEFAULT '');
        CREATE TABLE IF NOT EXISTS serial (
          id INTEGER PRIMARY KEY, serial TEXT NOT NULL, productId INTEGER NOT NULL REFERENCES product(id),
          note TEXT NOT NULL DEFAULT '');
        CREATE TABLE IF NOT EXISTS line_serial (
          lineId INTEGER NOT NULL REFERENCES voucher_line(id) ON DELETE CASCADE,
          serialId INTEGER NOT NULL REFERENCES serial(id), PRIMARY KEY (lineId, serialId));
        CREATE TABLE IF NOT EXISTS payment (
          id INTEGER PRIMARY KEY, date INTEGER NOT NULL, type TEXT NOT NULL, amount INTEGER NOT NULL,
          partnerId INTEGER REFERENCES partner(id), voucherId INTEGER REFERENCES voucher(id) ON DELETE CASCADE,
          method TEXT NOT NULL DEFAULT 'CASH', note TEXT NOT NULL DEFAULT '', createdAt INTEGER NOT NULL DEFAULT 0);
        CREATE TABLE IF NOT EXISTS expense (
          id INTEGER PRIMARY KEY, date INTEGER NOT NULL, categoryId INTEGER REFERENCES expense_category(id),
          amount INTEGER NOT NULL, partnerId INTEGER REFERENCES partner(id), projectId INTEGER REFERENCES project(id) ON DELETE SET NULL,
          note TEXT NOT NULL DEFAULT '', imagePath TEXT NOT NULL DEFAULT '', createdAt INTEGER NOT NULL DEFAULT 0);
        CREATE TABLE IF NOT EXISTS repair (
          id INTEGER PRIMARY KEY, code TEXT NOT NULL, serial TEXT NOT NULL DEFAULT '', productId INTEGER REFERENCES product(id) ON DELETE SET NULL,
          deviceName TEXT NOT NULL DEFAULT '', partnerId INTEGER REFERENCES partner(id), receivedDate INTEGER NOT NULL,
          issue TEXT NOT NULL DEFAULT '', diagnosis TEXT NOT NULL DEFAULT '', status TEXT NOT NULL DEFAULT 'RECEIVED',
          inWarranty INTEGER NOT NULL DEFAULT 0, cost INTEGER NOT NULL DEFAULT 0, charge INTEGER NOT NULL DEFAULT 0,
          returnedDate INTEGER, note TEXT NOT NULL DEFAULT '', imagePath TEXT NOT NULL DEFAULT '',
          createdAt INTEGER NOT NULL DEFAULT 0, updatedAt INTEGER NOT NULL DEFAULT 0);
        CREATE TABLE IF NOT EXISTS stocktake (
          id INTEGER PRIMARY KEY, code TEXT NOT NULL, date INTEGER NOT NULL, status TEXT NOT NULL DEFAULT 'OPEN',
          note TEXT NOT NULL DEFAULT '', adjVoucherId INTEGER, createdAt INTEGER NOT NULL DEFAULT 0);
        CREATE TABLE IF NOT EXISTS stocktake_line (
          id INTEGER PRIMARY KEY, stocktakeId INTEGER NOT NULL REFERENCES stocktake(id) ON DELETE CASCADE,
          productId INTEGER NOT NULL REFERENCES product(id) ON DELETE CASCADE, systemQty INTEGER NOT NULL DEFAULT 0,
          countedQty INTEGER NOT NULL DEFAULT 0);
        CREATE TABLE IF NOT EXISTS setting (`key` TEXT PRIMARY KEY, value TEXT NOT NULL DEFAULT '');
        INSERT INTO expense_category (name, sortOrder, system)
          SELECT * FROM (SELECT 'Hàng mẫu, test', 10, 0 UNION ALL SELECT 'Khác', 90, 0 UNION ALL SELECT 'Hao hụt kiểm kê', 100, 1)
          WHERE NOT EXISTS (SELECT 1 FROM expense_category);
        """;
}
