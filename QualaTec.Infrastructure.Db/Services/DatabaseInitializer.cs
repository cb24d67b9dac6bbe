using System.Data.Common;
using Microsoft.EntityFrameworkCore;

namespace QualaTec.Infrastructure.Db.Services;

/// <summary>
/// Создаёт схему БД и приводит её к актуальному виду.
///
/// <para>Миграций нет: при первом запуске — создание; дальше добавляем новые
/// колонки/таблицы через <see cref="EnsureColumnAsync"/>.</para>
/// </summary>
public sealed class DatabaseInitializer(IDbContextFactory<QualaTecDbContext> dbContextFactory)
{
    /// <summary>
    /// A factory rather than a context, so initialization gets its own short-lived context,
    /// disposed when EnsureCreatedAsync finishes.
    /// </summary>
    private readonly IDbContextFactory<QualaTecDbContext> _dbContextFactory = dbContextFactory;

    /// <summary>
    /// Each call repeats every step. The IF NOT EXISTS clauses and column checks let repeats leave
    /// existing tables, columns and rows in place.
    /// </summary>
    public async Task EnsureCreatedAsync(CancellationToken ct = default)
    {
        // One context, and so one connection, is shared by all steps below. Disposing it at the
        // end of the block releases that connection.
        await using (var db = await _dbContextFactory.CreateDbContextAsync(ct))
        {
            // EF Core builds the schema only when the database does not exist yet and leaves an
            // existing database unchanged, which is why the steps below add tables and columns
            // that older databases lack.
            await db.Database.EnsureCreatedAsync(ct);

            // Таблицы, которых нет в первоначальной схеме, докидываем через IF NOT EXISTS.
            await EnsureOfficeCityColumnAsync(db, ct);
            // Must run before the Shelf, PendingCodPayment and IsTraining steps for
            // fitting_orders. An ALTER on a missing table would raise an error that
            // EnsureColumnAsync catches, and the column would stay absent.
            await EnsureFittingOrdersTableAsync(db, ct);
            await EnsureFittingOrdersShelfColumnAsync(db, ct);
            await EnsureFittingOrdersPendingCodPaymentColumnAsync(db, ct);
            // orders_cache has no CREATE statement in this class. If it were missing,
            // HasColumnAsync would find no rows and each ALTER error would be caught.
            await EnsureOrdersCacheWarehouseColumnsAsync(db, ct);
            // Creates order_print_cache before EnsureIsTrainingColumnsAsync adds IsTraining to it.
            await EnsureOrderPrintCacheTableAsync(db, ct);
            await EnsurePopularCitiesTableAsync(db, ct);
            await EnsurePopularPackageDescriptionsTableAsync(db, ct);
            await EnsureCreateOrderDraftsTableAsync(db, ct);
            await EnsureLastWarehouseSyncAtColumnAsync(db, ct);
            // Columns come before indexes: the new indexes name IsTraining, and building one on a
            // table without that column would fail inside the index loop.
            await EnsureIsTrainingColumnsAsync(db, ct);
            await EnsureIsTrainingIndexesAsync(db, ct);
            // saved_accounts is created with IsTraining already in its definition, so it needs no
            // later column step.
            await EnsureSavedAccountsTableAsync(db, ct);
        }
    }

    /// <summary>
    /// Login uniqueness is per IsTraining value, so login "a" may appear once with 0 and once with
    /// 1, but a second row with "a" and 0 violates the unique index.
    /// </summary>
    private static async Task EnsureSavedAccountsTableAsync(QualaTecDbContext db, CancellationToken ct)
    {
        // Unlike the index statements below, an error here is not caught and propagates out of
        // EnsureCreatedAsync.
        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE TABLE IF NOT EXISTS saved_accounts (
                Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
                Login TEXT NOT NULL,
                ProtectedPassword TEXT NULL,
                LastUsedAt TEXT NOT NULL,
                UpdatedAt TEXT NOT NULL,
                IsTraining INTEGER NOT NULL DEFAULT 0
            );
            """, ct);

        // Index errors are caught so the table stays usable even when an index cannot be built,
        // for example when existing rows already break a unique key.
        try
        {
            // Уникальность логина в рамках режима (рабочий/тренировочный),
            // последние использованные — первыми.
            await db.Database.ExecuteSqlRawAsync(
                "CREATE UNIQUE INDEX IF NOT EXISTS IX_saved_accounts_Login_IsTraining ON saved_accounts (Login, IsTraining);", ct);
            await db.Database.ExecuteSqlRawAsync(
                "CREATE INDEX IF NOT EXISTS IX_saved_accounts_IsTraining_LastUsedAt ON saved_accounts (IsTraining, LastUsedAt);", ct);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Nullable column, so rows that existed before it get NULL and no default is needed.
    /// </summary>
    private static Task EnsureOfficeCityColumnAsync(QualaTecDbContext db, CancellationToken ct) =>
        EnsureColumnAsync(db, "users", "OfficeCity", "ALTER TABLE users ADD COLUMN OfficeCity TEXT NULL;", ct);

    /// <summary>
    /// Rows are keyed by order number and office, and PlacesCount becomes 1 when an insert omits
    /// it.
    /// </summary>
    private static async Task EnsureFittingOrdersTableAsync(QualaTecDbContext db, CancellationToken ct)
    {
        // Not wrapped in try: a failure here stops EnsureCreatedAsync before any later step runs.
        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE TABLE IF NOT EXISTS fitting_orders (
                Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
                OrderNumber TEXT NOT NULL,
                Barcode TEXT NULL,
                Ek5Status TEXT NOT NULL,
                RecipientMasked TEXT NULL,
                AmountDue REAL NULL,
                PlacesCount INTEGER NOT NULL DEFAULT 1,
                OfficeUuid TEXT NOT NULL,
                UserId INTEGER NOT NULL,
                AddedAt TEXT NOT NULL
            );
            """, ct);

        try
        {
            // EnsureIsTrainingIndexesAsync later drops this index and creates the same key with
            // IsTraining appended, so after a full run the database holds the three-column
            // version.
            await db.Database.ExecuteSqlRawAsync(
                "CREATE UNIQUE INDEX IF NOT EXISTS IX_fitting_orders_OrderNumber_OfficeUuid ON fitting_orders (OrderNumber, OfficeUuid);", ct);
            // Also replaced later by a version with IsTraining appended.
            await db.Database.ExecuteSqlRawAsync(
                "CREATE INDEX IF NOT EXISTS IX_fitting_orders_OfficeUuid_AddedAt ON fitting_orders (OfficeUuid, AddedAt);", ct);
        }
        catch
        {
        }
    }

    private static Task EnsureFittingOrdersShelfColumnAsync(QualaTecDbContext db, CancellationToken ct) =>
        EnsureColumnAsync(db, "fitting_orders", "Shelf", "ALTER TABLE fitting_orders ADD COLUMN Shelf TEXT NULL;", ct);

    /// <summary>
    /// SQLite rejects ADD COLUMN with NOT NULL unless a non-null default is given, so DEFAULT 0 is
    /// required, and every existing row receives 0.
    /// </summary>
    private static Task EnsureFittingOrdersPendingCodPaymentColumnAsync(QualaTecDbContext db, CancellationToken ct) =>
        EnsureColumnAsync(
            db,
            "fitting_orders",
            "PendingCodPayment",
            "ALTER TABLE fitting_orders ADD COLUMN PendingCodPayment INTEGER NOT NULL DEFAULT 0;",
            ct);

    /// <summary>
    /// Four independent checks, each adding only its own missing column. One failing ALTER does not
    /// stop the rest, because EnsureColumnAsync catches its error.
    /// </summary>
    private static async Task EnsureOrdersCacheWarehouseColumnsAsync(QualaTecDbContext db, CancellationToken ct)
    {
        await EnsureColumnAsync(db, "orders_cache", "Shelf", "ALTER TABLE orders_cache ADD COLUMN Shelf TEXT NULL;", ct);
        await EnsureColumnAsync(db, "orders_cache", "Placement", "ALTER TABLE orders_cache ADD COLUMN Placement TEXT NULL;", ct);
        await EnsureColumnAsync(db, "orders_cache", "OfficeCode", "ALTER TABLE orders_cache ADD COLUMN OfficeCode TEXT NULL;", ct);
        // NOT NULL needs the DEFAULT 0 here for the same reason as PendingCodPayment.
        await EnsureColumnAsync(db, "orders_cache", "IsAtOffice", "ALTER TABLE orders_cache ADD COLUMN IsAtOffice INTEGER NOT NULL DEFAULT 0;", ct);
    }

    /// <summary>
    /// Rows are unique per (CityUuid, OfficeUuid, IsTraining), so each office keeps separate
    /// counters for each mode, and UsageCount starts at 0 when omitted.
    /// </summary>
    private static async Task EnsurePopularCitiesTableAsync(QualaTecDbContext db, CancellationToken ct)
    {
        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE TABLE IF NOT EXISTS popular_cities (
                Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
                CityUuid TEXT NOT NULL,
                CityName TEXT NOT NULL,
                ShortName TEXT NULL,
                UsageCount INTEGER NOT NULL DEFAULT 0,
                LastUsedAt TEXT NOT NULL,
                OfficeUuid TEXT NOT NULL,
                IsTraining INTEGER NOT NULL DEFAULT 0
            );
            """, ct);

        try
        {
            await db.Database.ExecuteSqlRawAsync(
                "CREATE UNIQUE INDEX IF NOT EXISTS IX_popular_cities_CityUuid_OfficeUuid_IsTraining ON popular_cities (CityUuid, OfficeUuid, IsTraining);", ct);
            await db.Database.ExecuteSqlRawAsync(
                "CREATE INDEX IF NOT EXISTS IX_popular_cities_OfficeUuid_UsageCount_IsTraining ON popular_cities (OfficeUuid, UsageCount, IsTraining);", ct);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Same layout as popular_cities, with DescriptionKey in place of CityUuid in the unique key
    /// and Description holding the stored text.
    /// </summary>
    private static async Task EnsurePopularPackageDescriptionsTableAsync(QualaTecDbContext db, CancellationToken ct)
    {
        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE TABLE IF NOT EXISTS popular_package_descriptions (
                Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
                DescriptionKey TEXT NOT NULL,
                Description TEXT NOT NULL,
                UsageCount INTEGER NOT NULL DEFAULT 0,
                LastUsedAt TEXT NOT NULL,
                OfficeUuid TEXT NOT NULL,
                IsTraining INTEGER NOT NULL DEFAULT 0
            );
            """, ct);

        try
        {
            await db.Database.ExecuteSqlRawAsync(
                "CREATE UNIQUE INDEX IF NOT EXISTS IX_popular_package_descriptions_DescriptionKey_OfficeUuid_IsTraining ON popular_package_descriptions (DescriptionKey, OfficeUuid, IsTraining);", ct);
            await db.Database.ExecuteSqlRawAsync(
                "CREATE INDEX IF NOT EXISTS IX_popular_package_descriptions_OfficeUuid_UsageCount_IsTraining ON popular_package_descriptions (OfficeUuid, UsageCount, IsTraining);", ct);
        }
        catch
        {
        }
    }

    /// <summary>
    /// The unique key is (UserId, IsTraining) without OfficeUuid, so a user holds at most one row
    /// per mode across all offices.
    /// </summary>
    private static async Task EnsureCreateOrderDraftsTableAsync(QualaTecDbContext db, CancellationToken ct)
    {
        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE TABLE IF NOT EXISTS create_order_drafts (
                Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
                UserId INTEGER NOT NULL,
                OfficeUuid TEXT NOT NULL,
                IsTraining INTEGER NOT NULL DEFAULT 0,
                Phase INTEGER NOT NULL DEFAULT 0,
                UpdatedAt TEXT NOT NULL,
                StateJson TEXT NOT NULL
            );
            """, ct);

        try
        {
            await db.Database.ExecuteSqlRawAsync(
                "CREATE UNIQUE INDEX IF NOT EXISTS IX_create_order_drafts_UserId_IsTraining ON create_order_drafts (UserId, IsTraining);", ct);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Nullable TEXT, so rows that existed before it get NULL.
    /// </summary>
    private static Task EnsureLastWarehouseSyncAtColumnAsync(QualaTecDbContext db, CancellationToken ct) =>
        EnsureColumnAsync(db, "users", "LastWarehouseSyncAt", "ALTER TABLE users ADD COLUMN LastWarehouseSyncAt TEXT NULL;", ct);

    /// <summary>
    /// Template is part of the unique key, so one order at one office may cache several PDFs, one
    /// per template, and PdfBytes stores each file as a BLOB.
    /// </summary>
    private static async Task EnsureOrderPrintCacheTableAsync(QualaTecDbContext db, CancellationToken ct)
    {
        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE TABLE IF NOT EXISTS order_print_cache (
                Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
                OrderNumber TEXT NOT NULL,
                OfficeUuid TEXT NOT NULL,
                Template TEXT NOT NULL,
                PdfBytes BLOB NOT NULL,
                FetchedAt TEXT NOT NULL,
                ExpiresAt TEXT NOT NULL
            );
            """, ct);

        try
        {
            // Later replaced by a version with IsTraining appended.
            await db.Database.ExecuteSqlRawAsync(
                "CREATE UNIQUE INDEX IF NOT EXISTS IX_order_print_cache_OrderNumber_OfficeUuid_Template ON order_print_cache (OrderNumber, OfficeUuid, Template);", ct);
        }
        catch
        {
        }
    }

    /// <summary>
    /// action_logs and offline_queue have no CREATE statement in this class. Each column is added
    /// as NOT NULL DEFAULT 0, so rows that existed before the column get IsTraining 0.
    /// </summary>
    private static async Task EnsureIsTrainingColumnsAsync(QualaTecDbContext db, CancellationToken ct)
    {
        await EnsureColumnAsync(db, "users", "IsTraining", "ALTER TABLE users ADD COLUMN IsTraining INTEGER NOT NULL DEFAULT 0;", ct);
        await EnsureColumnAsync(db, "orders_cache", "IsTraining", "ALTER TABLE orders_cache ADD COLUMN IsTraining INTEGER NOT NULL DEFAULT 0;", ct);
        await EnsureColumnAsync(db, "fitting_orders", "IsTraining", "ALTER TABLE fitting_orders ADD COLUMN IsTraining INTEGER NOT NULL DEFAULT 0;", ct);
        await EnsureColumnAsync(db, "order_print_cache", "IsTraining", "ALTER TABLE order_print_cache ADD COLUMN IsTraining INTEGER NOT NULL DEFAULT 0;", ct);
        await EnsureColumnAsync(db, "action_logs", "IsTraining", "ALTER TABLE action_logs ADD COLUMN IsTraining INTEGER NOT NULL DEFAULT 0;", ct);
        await EnsureColumnAsync(db, "offline_queue", "IsTraining", "ALTER TABLE offline_queue ADD COLUMN IsTraining INTEGER NOT NULL DEFAULT 0;", ct);
    }

    /// <summary>
    /// Moves indexes to versions with IsTraining appended, so working and training rows with the
    /// same key can coexist. For example, users may hold Email "x" once with IsTraining 0 and once
    /// with 1, which the old IX_users_Email would reject.
    /// </summary>
    private static async Task EnsureIsTrainingIndexesAsync(QualaTecDbContext db, CancellationToken ct)
    {
        // Each pair runs drop first, then create. If only the create ran, the old stricter unique
        // index would still reject rows that differ only in IsTraining.
        string[] statements =
        {
            "DROP INDEX IF EXISTS IX_users_Email;",
            "CREATE UNIQUE INDEX IF NOT EXISTS IX_users_Email_IsTraining ON users (Email, IsTraining);",

            "DROP INDEX IF EXISTS IX_orders_cache_OrderNumber_OfficeUuid;",
            "CREATE UNIQUE INDEX IF NOT EXISTS IX_orders_cache_OrderNumber_OfficeUuid_IsTraining ON orders_cache (OrderNumber, OfficeUuid, IsTraining);",

            "DROP INDEX IF EXISTS IX_fitting_orders_OrderNumber_OfficeUuid;",
            "CREATE UNIQUE INDEX IF NOT EXISTS IX_fitting_orders_OrderNumber_OfficeUuid_IsTraining ON fitting_orders (OrderNumber, OfficeUuid, IsTraining);",

            "DROP INDEX IF EXISTS IX_order_print_cache_OrderNumber_OfficeUuid_Template;",
            "CREATE UNIQUE INDEX IF NOT EXISTS IX_order_print_cache_OrderNumber_OfficeUuid_Template_IsTraining ON order_print_cache (OrderNumber, OfficeUuid, Template, IsTraining);",

            "DROP INDEX IF EXISTS IX_fitting_orders_OfficeUuid_AddedAt;",
            "CREATE INDEX IF NOT EXISTS IX_fitting_orders_OfficeUuid_AddedAt_IsTraining ON fitting_orders (OfficeUuid, AddedAt, IsTraining);",

            "DROP INDEX IF EXISTS IX_action_logs_OrderNumber_CreatedAt;",
            "CREATE INDEX IF NOT EXISTS IX_action_logs_OrderNumber_CreatedAt_IsTraining ON action_logs (OrderNumber, CreatedAt, IsTraining);"
        };

        // Each statement gets its own try, so a failing one, such as a create on a missing column,
        // skips only itself.
        foreach (var sql in statements)
        {
            try
            {
                await db.Database.ExecuteSqlRawAsync(sql, ct);
            }
            catch
            {
                // Best-effort: ошибка одного выражения не должна прерывать остальные.
            }
        }
    }

    /// <summary>Добавляет колонку, если её нет. Не трогает БД, если колонка уже есть.</summary>
    private static async Task EnsureColumnAsync(
        QualaTecDbContext db,
        string table,
        string column,
        string alterSql,
        CancellationToken ct)
    {
        // The check runs first because ADD COLUMN on a column that already exists is an error. For
        // example, the first run finds no OfficeCity in users and alters the table, and later runs
        // find it and return without touching the database.
        if (await HasColumnAsync(db, table, column, ct))
            return;

        try
        {
            // Reached when the column is missing or the table does not exist. In the second case
            // the ALTER fails and the error is caught below.
            await db.Database.ExecuteSqlRawAsync(alterSql, ct);
        }
        catch
        {
            // best-effort — повторный запуск не должен валить приложение
        }
    }

    private static async Task<bool> HasColumnAsync(
        QualaTecDbContext db,
        string table,
        string column,
        CancellationToken ct)
    {
        var connection = db.Database.GetDbConnection();
        // Records whether this method opened the connection, so it closes only what it opened and
        // leaves a connection EF Core already had open as it found it.
        var shouldClose = connection.State != System.Data.ConnectionState.Open;
        if (shouldClose)
            await connection.OpenAsync(ct);

        try
        {
            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT * FROM pragma_table_info(@table);";
            var tableParameter = command.CreateParameter();
            tableParameter.ParameterName = "@table";
            tableParameter.Value = table;
            command.Parameters.Add(tableParameter);

            await using var reader = await command.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                // Skips any row too short to contain the name at position 1.
                if (reader.FieldCount <= 1)
                    continue;

                var name = reader.GetString(1);
                // The match ignores case, as SQLite identifiers do, so a check for "officecity"
                // also finds "OfficeCity".
                if (string.Equals(name, column, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }
        finally
        {
            // The reader and command are disposed at the end of the try block, before the
            // connection is closed here.
            if (shouldClose)
                await connection.CloseAsync();
        }
    }
}
