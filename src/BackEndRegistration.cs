/*
 * Gathers the back end's registrations into one AddBackEnd call, so a web host or a console
 * program resolves the same repositories. Configuration and the host environment are added with
 * TryAdd: a host's own registrations are kept, and these fill in only when none exists. Everything
 * else is added outright. Every repository is scoped, so those resolved in one scope share a
 * single LCDbContext.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.FileProviders;
using ObroVo_Database.Models.Auth;
using ObroVo_Database.SQLConnection;
using ObroVo_Services;
using ObroVo_Services.MailService;
using ObroVo_Services.ReCaptcha;
using PelmeLio.Authentication;
using PelmeLio.Category;
using PelmeLio.Notification;
using PelmeLio.Order;
using PelmeLio.PaymentRepository;
using PelmeLio.Permission;
using PelmeLio.Plan;
using PelmeLio.Product;
using PelmeLio.Settings;
using PelmeLio.Users;
using PelmeLio.Util.KeyCodeUtil;
using PelmeLio.Wallet;

namespace PelmeLio;

public static class BackEndRegistration
{
    /// <summary>
    /// Registers the data layer: LCDbContext on SQLite (connection string "Default"), Identity for
    /// UserModel, the services and every repository under its interface.
    /// </summary>
    public static IServiceCollection AddBackEnd(this IServiceCollection services, IConfiguration configuration)
    {
        services.TryAddSingleton(configuration);
        // AuthenticationRepository reads WebRootPath from this environment to find its mail
        // templates.
        services.TryAddSingleton<IWebHostEnvironment>(new BackEndHostEnvironment());
        services.AddLogging();
        services.AddLocalization();
        services.AddHttpContextAccessor();
        // Data protection backs Identity's default token providers, which make the password-reset
        // and email-confirmation tokens.
        services.AddDataProtection();
        services.AddDbContext<LCDbContext>(options => options.UseSqlite(configuration.GetConnectionString("Default")));
        // AddIdentityCore gives UserManager without cookie sign-in. Roles use Guid keys, and
        // AddDefaultTokenProviders supplies the token generators AuthenticationRepository calls.
        services.AddIdentityCore<UserModel>()
            .AddRoles<IdentityRole<Guid>>()
            .AddEntityFrameworkStores<LCDbContext>()
            .AddDefaultTokenProviders();

        services.AddScoped<IMailService, MailService>();
        // The typed client gets its HttpClient from the factory and is itself registered
        // transient.
        services.AddHttpClient<IReCaptchaService, ReCaptchaService>();
        services.AddScoped<IFCMService, FCMService>();
        services.AddScoped<JwtVerification>();

        services.AddScoped<IKeyCodeRepository, KeyCodeRepository>();
        services.AddScoped<IAuthenticationRepository, AuthenticationRepository>();
        services.AddScoped<INotificationRepo, NotificationRepo>();
        services.AddScoped<ICategoryRepository, CategoryRepository>();
        services.AddScoped<IProductRepository, ProductRepository>();
        services.AddScoped<IPlanRepo, PlanRepo>();
        services.AddScoped<IOrderRepository, OrderRepository>();
        services.AddScoped<IPaymentRepository, PaymentRepository.PaymentRepository>();
        services.AddScoped<IWalletRepository, WalletRepository>();
        services.AddScoped<IUserRepository, UserRepository>();
        services.AddScoped<IPermissionRepo, PermissionRepo>();
        services.AddScoped<ISettingsRepo, SettingsRepo>();
        return services;
    }

    /// <summary>
    /// The web root for a caller with no web host: the output folder's wwwroot, where the mail
    /// templates are copied.
    /// </summary>
    private class BackEndHostEnvironment : IWebHostEnvironment
    {
        /// <summary>
        /// AppContext.BaseDirectory is the build output folder, so changing the current directory,
        /// as the example does, does not move the web root.
        /// </summary>
        public string WebRootPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "wwwroot");
        /// <summary>
        /// The file providers expose no files.
        /// </summary>
        public IFileProvider WebRootFileProvider { get; set; } = new NullFileProvider();
        public string ApplicationName { get; set; } = "PelmeLio";
        public IFileProvider ContentRootFileProvider { get; set; } = new NullFileProvider();
        public string ContentRootPath { get; set; } = AppContext.BaseDirectory;
        public string EnvironmentName { get; set; } = "Production";
    }
}
