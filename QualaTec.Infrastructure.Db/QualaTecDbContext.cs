/*
 * Maps the entity types to tables with EF Core. Each DbSet property exposes one entity type, and
 * OnModelCreating sets table names, keys, unique and lookup indexes, column lengths and decimal
 * precision. Most tables include IsTraining in their unique and lookup indexes, so the same
 * business key can exist once per mode. A user owns at most one gateway token row and any number
 * of action log rows, and deleting the user removes both by cascade.
 */
using QualaTec.Infrastructure.Db.Entities;
using Microsoft.EntityFrameworkCore;

namespace QualaTec.Infrastructure.Db;

public sealed class QualaTecDbContext : DbContext
{
    public QualaTecDbContext(DbContextOptions<QualaTecDbContext> options)
        : base(options)
    {
    }

    public DbSet<UserEntity> Users => Set<UserEntity>();

    public DbSet<GatewayTokenEntity> GatewayTokens => Set<GatewayTokenEntity>();

    public DbSet<OrderCacheEntity> OrdersCache => Set<OrderCacheEntity>();

    public DbSet<OrderPrintCacheEntity> OrderPrintCache => Set<OrderPrintCacheEntity>();

    public DbSet<FittingOrderEntity> FittingOrders => Set<FittingOrderEntity>();

    public DbSet<PopularCityEntity> PopularCities => Set<PopularCityEntity>();

    public DbSet<PopularPackageDescriptionEntity> PopularPackageDescriptions => Set<PopularPackageDescriptionEntity>();

    public DbSet<CreateOrderDraftEntity> CreateOrderDrafts => Set<CreateOrderDraftEntity>();

    public DbSet<ActionLogEntity> ActionLogs => Set<ActionLogEntity>();

    public DbSet<OfflineQueueEntity> OfflineQueue => Set<OfflineQueueEntity>();

    public DbSet<SavedAccountEntity> SavedAccounts => Set<SavedAccountEntity>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<UserEntity>(entity =>
        {
            entity.ToTable("users");
            entity.HasKey(x => x.Id);
            // База одна на оба режима, поэтому учётки prod и training должны жить отдельно:
            // один и тот же e-mail может быть и боевым пользователем, и учёткой полигона.
            entity.HasIndex(x => new { x.Email, x.IsTraining }).IsUnique();
            // These lengths are model metadata. SQLite, the provider registered in
            // AddQualaTecDatabase, does not enforce declared text lengths, so the database does
            // not reject longer values.
            entity.Property(x => x.Email).HasMaxLength(128);
            entity.Property(x => x.DisplayName).HasMaxLength(256);
            // 36 is the length of a GUID in hyphenated text form: 32 hex digits in 8-4-4-4-12
            // groups plus four hyphens. Every OfficeUuid and CityUuid column uses this same
            // length.
            entity.Property(x => x.OfficeUuid).HasMaxLength(36);
            entity.Property(x => x.OfficeCode).HasMaxLength(16);
            entity.Property(x => x.OfficeCity).HasMaxLength(128);
            entity.Property(x => x.CookieJarPath).HasMaxLength(512);
        });

        modelBuilder.Entity<GatewayTokenEntity>(entity =>
        {
            entity.ToTable("gateway_tokens");
            // The primary key is also the foreign key to users, which makes the relation strictly
            // one-to-one. A second token for the same UserId collides with the existing key
            // instead of adding a row. Deleting the user removes the token row by cascade.
            entity.HasKey(x => x.UserId);
            entity.HasOne(x => x.User)
                .WithOne(x => x.GatewayToken)
                .HasForeignKey<GatewayTokenEntity>(x => x.UserId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<OrderCacheEntity>(entity =>
        {
            entity.ToTable("orders_cache");
            entity.HasKey(x => x.Id);
            // Один и тот же номер заказа может существовать и в боевом режиме, и на полигоне,
            // поэтому режим входит в уникальный ключ вместе с офисом.
            entity.HasIndex(x => new { x.OrderNumber, x.OfficeUuid, x.IsTraining }).IsUnique();
            // This non-unique index is led by IsReady, then ExpiresAt, then mode. It fits queries
            // that filter on readiness and expiry together. Because IsReady is the leading column,
            // the index helps little when a query does not filter on it.
            entity.HasIndex(x => new { x.IsReady, x.ExpiresAt, x.IsTraining });
            entity.Property(x => x.OrderNumber).HasMaxLength(32);
            entity.Property(x => x.Barcode).HasMaxLength(64);
            entity.Property(x => x.Status).HasMaxLength(64);
            entity.Property(x => x.RecipientMasked).HasMaxLength(128);
            entity.Property(x => x.Shelf).HasMaxLength(128);
            entity.Property(x => x.Placement).HasMaxLength(256);
            entity.Property(x => x.OfficeCode).HasMaxLength(16);
            entity.Property(x => x.OfficeUuid).HasMaxLength(36);
            // Precision 12 with scale 2 leaves ten digits before the point, so the largest value
            // is 9999999999.99. A value such as 1250.5 is kept as 1250.50.
            entity.Property(x => x.AmountDue).HasPrecision(12, 2);
        });

        modelBuilder.Entity<OrderPrintCacheEntity>(entity =>
        {
            entity.ToTable("order_print_cache");
            entity.HasKey(x => x.Id);
            // Template is part of the unique key, so one order in one office and mode can hold one
            // cached row per template. Two rows for the same order number with different Template
            // values are allowed, but two with the same Template are not.
            entity.HasIndex(x => new { x.OrderNumber, x.OfficeUuid, x.Template, x.IsTraining }).IsUnique();
            entity.Property(x => x.OrderNumber).HasMaxLength(32);
            entity.Property(x => x.OfficeUuid).HasMaxLength(36);
            entity.Property(x => x.Template).HasMaxLength(64);
        });

        modelBuilder.Entity<FittingOrderEntity>(entity =>
        {
            entity.ToTable("fitting_orders");
            entity.HasKey(x => x.Id);
            // Как и в кэше заказов, номер заказа уникален в пределах офиса и режима.
            entity.HasIndex(x => new { x.OrderNumber, x.OfficeUuid, x.IsTraining }).IsUnique();
            // The index is ordered by office, then AddedAt, then mode, which fits listing one
            // office's fitting orders by the time they were added.
            entity.HasIndex(x => new { x.OfficeUuid, x.AddedAt, x.IsTraining });
            entity.Property(x => x.OrderNumber).HasMaxLength(32);
            entity.Property(x => x.Barcode).HasMaxLength(64);
            entity.Property(x => x.Ek5Status).HasMaxLength(64);
            entity.Property(x => x.RecipientMasked).HasMaxLength(128);
            entity.Property(x => x.Shelf).HasMaxLength(128);
            entity.Property(x => x.OfficeUuid).HasMaxLength(36);
            entity.Property(x => x.AmountDue).HasPrecision(12, 2);
        });

        modelBuilder.Entity<PopularCityEntity>(entity =>
        {
            entity.ToTable("popular_cities");
            entity.HasKey(x => x.Id);
            entity.HasIndex(x => new { x.CityUuid, x.OfficeUuid, x.IsTraining }).IsUnique();
            // The unique index above keeps one counter row per city, office and mode. This index
            // orders each office's rows by UsageCount for picking the most used cities.
            entity.HasIndex(x => new { x.OfficeUuid, x.UsageCount, x.IsTraining });
            entity.Property(x => x.CityUuid).HasMaxLength(36);
            entity.Property(x => x.CityName).HasMaxLength(512);
            entity.Property(x => x.ShortName).HasMaxLength(128);
            entity.Property(x => x.OfficeUuid).HasMaxLength(36);
        });

        modelBuilder.Entity<PopularPackageDescriptionEntity>(entity =>
        {
            entity.ToTable("popular_package_descriptions");
            entity.HasKey(x => x.Id);
            // Uniqueness is by DescriptionKey rather than by Description, so two texts that share
            // a key land in one row. Both columns are capped at 256.
            entity.HasIndex(x => new { x.DescriptionKey, x.OfficeUuid, x.IsTraining }).IsUnique();
            entity.HasIndex(x => new { x.OfficeUuid, x.UsageCount, x.IsTraining });
            entity.Property(x => x.DescriptionKey).HasMaxLength(256);
            entity.Property(x => x.Description).HasMaxLength(256);
            entity.Property(x => x.OfficeUuid).HasMaxLength(36);
        });

        modelBuilder.Entity<CreateOrderDraftEntity>(entity =>
        {
            entity.ToTable("create_order_drafts");
            entity.HasKey(x => x.Id);
            // One in-progress draft per user per mode.
            entity.HasIndex(x => new { x.UserId, x.IsTraining }).IsUnique();
            entity.Property(x => x.OfficeUuid).HasMaxLength(36);
            // StateJson is mapped to TEXT with no length set, so this mapping puts no limit on the
            // size of the serialized draft state.
            entity.Property(x => x.StateJson).HasColumnType("TEXT");
        });

        modelBuilder.Entity<ActionLogEntity>(entity =>
        {
            entity.ToTable("action_logs");
            entity.HasKey(x => x.Id);
            // The standalone CreatedAt index covers time-range reads across all orders and modes.
            // The composite index below covers one order's history in time order.
            entity.HasIndex(x => x.CreatedAt);
            entity.HasIndex(x => new { x.OrderNumber, x.CreatedAt, x.IsTraining });
            entity.Property(x => x.Action).HasMaxLength(64);
            entity.Property(x => x.OrderNumber).HasMaxLength(32);
            entity.Property(x => x.Message).HasMaxLength(512);
            // Each log row belongs to one user, and deleting a user removes all of that user's log
            // rows by cascade.
            entity.HasOne(x => x.User)
                .WithMany(x => x.ActionLogs)
                .HasForeignKey(x => x.UserId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<OfflineQueueEntity>(entity =>
        {
            entity.ToTable("offline_queue");
            entity.HasKey(x => x.Id);
            entity.Property(x => x.Endpoint).HasMaxLength(256);
        });

        modelBuilder.Entity<SavedAccountEntity>(entity =>
        {
            entity.ToTable("saved_accounts");
            entity.HasKey(x => x.Id);
            // A login can be saved once per mode, so the same login may appear twice: once with
            // IsTraining false and once with true.
            entity.HasIndex(x => new { x.Login, x.IsTraining }).IsUnique();
            // This mode-first index on LastUsedAt fits listing one mode's saved accounts by
            // recency.
            entity.HasIndex(x => new { x.IsTraining, x.LastUsedAt });
            entity.Property(x => x.Login).HasMaxLength(128);
            // ProtectedPassword goes into an unbounded TEXT column, so no length is imposed on the
            // stored value.
            entity.Property(x => x.ProtectedPassword).HasColumnType("TEXT");
        });
    }
}
