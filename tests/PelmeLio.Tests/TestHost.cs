/*
 * Wires the application's real service registration over in-memory configuration that points the
 * database, mail pickup folder and push outbox into a temporary folder. One scope lives as long as
 * the host, so every Get in a test shares the same scoped DbContext and repositories. Extra
 * settings passed in are appended to the defaults. Seeding helpers insert customers and employees
 * directly, bypassing the repositories. Dispose releases the scope, then the provider, then
 * deletes the folder.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ObroVo_Database.Models.Auth;
using ObroVo_Database.Models.Employee;
using ObroVo_Database.SQLConnection;
using ObroVo_SharedKernal.Enum;
using PelmeLio;

namespace PelmeLio.Tests;

/// <summary>
/// The services as the registration joins them, over a SQLite file in a fresh folder, with the
/// mail pickup folder and the push outbox beside it. SignIn does the web host's part.
/// </summary>
public sealed class TestHost : IDisposable
{
    private readonly ServiceProvider provider;
    private readonly IServiceScope scope;

    public TestHost(Dictionary<string, string?>? settings = null)
    {
        Root = Directory.CreateTempSubdirectory("pelmelio-test").FullName;
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ConnectionStrings:Default"] = $"Data Source={Path.Combine(Root, "test.db")};Pooling=false",
            ["MailSettings:From"] = "shop@example.test",
            ["MailSettings:PickupDirectory"] = Path.Combine(Root, "mail"),
            ["Firebase:Outbox"] = Path.Combine(Root, "outbox.txt"),
            ["JwtConfig:secret"] = "a-test-secret-that-is-long-enough-for-hs256",
            ["JwtConfig:validIssuer"] = "test",
            ["JwtConfig:validAudience"] = "test",
        }.Concat(settings ?? [])).Build();
        provider = new ServiceCollection().AddBackEnd(configuration).BuildServiceProvider();
        scope = provider.CreateScope();
        // Builds the schema straight from the model, without migrations.
        Get<LCDbContext>().Database.EnsureCreated();
    }

    public string Root { get; }

    /// <summary>
    /// Throws if T is not registered.
    /// </summary>
    public T Get<T>() where T : notnull => scope.ServiceProvider.GetRequiredService<T>();

    public void SignIn(Guid id, string role)
    {
        // A non-empty authentication type makes the identity authenticated, so repository code
        // reading the claims sees this user.
        Get<IHttpContextAccessor>().HttpContext = new DefaultHttpContext
        {
            User = new ClaimsPrincipal(new ClaimsIdentity(
                [new Claim(ClaimTypes.NameIdentifier, id.ToString()), new Claim(ClaimTypes.Role, role)], "Bearer"))
        };
    }

    /// <summary>An individual customer made through UserManager, with password "Passw0rd!".</summary>
    public async Task<NormalUserModel> AddCustomerAsync(string email, double balance = 0,
        AccountStatus accountStatus = AccountStatus.Active)
    {
        var user = new NormalUserModel
        {
            UserName = email, Email = email, FirstName = email.Split('@')[0], LastName = "Customer",
            Code = "U00" + email.Length, Balance = balance, AccountStatus = accountStatus, UserType = UserType.NormalUser
        };
        var result = await Get<UserManager<UserModel>>().CreateAsync(user, "Passw0rd!");
        // On failure, the test message lists Identity's error descriptions.
        Assert.True(result.Succeeded, string.Join(", ", result.Errors.Select(e => e.Description)));
        return user;
    }

    public async Task<EmployeeModel> AddEmployeeAsync(string email, string? fcmToken = null)
    {
        // Employees go straight into the DbContext, so the password hash is computed here instead
        // of by UserManager.
        var employee = new EmployeeModel
        {
            Email = email, FirstName = "Staff", LastName = "Member", Code = "E00" + email.Length, IsActive = true,
            HashPassword = new PasswordHasher<object>().HashPassword(null!, "Passw0rd!"), FCMToken = fcmToken
        };
        Get<LCDbContext>().Employee.Add(employee);
        await Get<LCDbContext>().SaveChangesAsync();
        return employee;
    }

    /// <summary>
    /// Wraps the bytes as an uploaded form file under field name "file".
    /// </summary>
    public static IFormFile File(string name, byte[] content) =>
        new FormFile(new MemoryStream(content), 0, content.Length, "file", name);

    /// <summary>The bodies of the mails written to the pickup folder, waiting briefly for sends not awaited.</summary>
    public async Task<List<string>> MailsAsync(int atLeast = 1)
    {
        var folder = Path.Combine(Root, "mail");
        // Polls at most 50 times at 100 ms, about five seconds.
        for (var i = 0; i < 50 && (!Directory.Exists(folder) || Directory.GetFiles(folder).Length < atLeast); i++)
        {
            await Task.Delay(100);
        }
        // After a timeout it returns whatever files exist, possibly fewer than atLeast, or none,
        // without failing.
        return Directory.Exists(folder) ? Directory.GetFiles(folder).Select(System.IO.File.ReadAllText).ToList() : [];
    }

    public void Dispose()
    {
        // The scope and provider are disposed first so the database connection is closed before
        // the folder is deleted.
        scope.Dispose();
        provider.Dispose();
        Directory.Delete(Root, true);
    }
}
