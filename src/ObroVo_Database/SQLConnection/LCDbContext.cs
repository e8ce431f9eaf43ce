/*
 * EF Core context over ASP.NET Core Identity with Guid keys for users and roles, using UserModel
 * as the Identity user. It exposes one set per entity. In OnModelCreating it adds what conventions
 * alone do not give: the database-computed FullName, the foreign keys of relations with no
 * back-navigation, and KeyCodeModel's key.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using ObroVo_Database.Models.Auth;
using ObroVo_Database.Models.Base;
using ObroVo_Database.Models.Category;
using ObroVo_Database.Models.Coin;
using ObroVo_Database.Models.Employee;
using ObroVo_Database.Models.Notification;
using ObroVo_Database.Models.Order;
using ObroVo_Database.Models.Permission;
using ObroVo_Database.Models.Plan;
using ObroVo_Database.Models.Product;
using ObroVo_Database.Models.Wallet;

namespace ObroVo_Database.SQLConnection;

public class LCDbContext(DbContextOptions<LCDbContext> options)
    : IdentityDbContext<UserModel, IdentityRole<Guid>, Guid>(options)
{
    public DbSet<NormalUserModel> NormalUser { get; set; }
    public DbSet<CompanyModel> Company { get; set; }
    public DbSet<TokenModel> Token { get; set; }
    public DbSet<CategoryModel> Category { get; set; }
    public DbSet<CompanyCategoryMappingModel> CompanyCategoryMapping { get; set; }
    public DbSet<ProductModel> Product { get; set; }
    public DbSet<ProductExpireModel> ProductExpire { get; set; }
    public DbSet<ProductItemModel> ProductItem { get; set; }
    public DbSet<ProductFavoriteModel> ProductFavorite { get; set; }
    public DbSet<PlanModel> Plan { get; set; }
    public DbSet<PlanProductModel> PlanProduct { get; set; }
    public DbSet<PlanUserModel> PlanUser { get; set; }
    public DbSet<OrderModel> Order { get; set; }
    public DbSet<OrderProductModel> OrderProduct { get; set; }
    public DbSet<TransactionModel> TransactionModels { get; set; }
    public DbSet<BankTransactionModel> BankTransaction { get; set; }
    public DbSet<WalletHistory> WalletHistory { get; set; }
    public DbSet<EmployeeModel> Employee { get; set; }
    public DbSet<RoleModel> Role { get; set; }
    public DbSet<EmployeeRoleModel> EmployeeRole { get; set; }
    /// <summary>
    /// KeyCodeModel has no Id property, so its key comes from HasKey in OnModelCreating.
    /// </summary>
    public DbSet<KeyCodeModel> KeyCode { get; set; }
    public DbSet<NotificationModel> Notification { get; set; }

    protected override void OnModelCreating(ModelBuilder builder)
    {
        // Runs first so the Identity tables are configured. Without it the Identity model would be
        // left unconfigured.
        base.OnModelCreating(builder);

        builder.Entity<UserModel>(user =>
        {
            // Written in SQLite syntax (ifnull and || concatenation). A missing part becomes
            // empty: FirstName 'Ana' with a null LastName gives 'Ana '. MiddleName is not
            // included.
            user.Property(u => u.FullName).HasComputedColumnSql("ifnull([FirstName], '') || ' ' || ifnull([LastName], '')");
            // WithOne() takes no argument because AttachmentModel has no navigation back to the
            // user.
            user.HasMany(u => u.Attachments).WithOne().HasForeignKey(a => a.UserId);
        });
        builder.Entity<CompanyModel>(company =>
        {
            company.HasMany(c => c.Partners).WithOne().HasForeignKey(p => p.CompanyId);
            company.HasMany(c => c.CompanyAttachments).WithOne().HasForeignKey(a => a.CompanyId);
            // Two relations use a foreign key named CompanyId, one on each attachment entity, so
            // company and director files stay apart.
            company.HasMany(c => c.DirectorAttachments).WithOne().HasForeignKey(a => a.CompanyId);
        });
        builder.Entity<PartnerModel>().HasMany(p => p.PartnersAttachments).WithOne().HasForeignKey(a => a.PartnerId);
        builder.Entity<ProductModel>().HasMany(p => p.ProductFavorites).WithOne().HasForeignKey(f => f.ProductId);
        // The key is the enum value, so each KeyCode has at most one row.
        builder.Entity<KeyCodeModel>().HasKey(k => k.Key);
    }
}
