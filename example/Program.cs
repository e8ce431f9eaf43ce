/*
 * Runs the back end without a web host. It puts a SQLite database and mail settings into an
 * in-memory configuration, registers everything through AddBackEnd and creates the schema. It then
 * sets a signed-in employee's principal on the HttpContextAccessor, as a host would, adds two
 * categories with small logo uploads and prints the code and name of each category it lists back.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ObroVo_Database.SQLConnection;
using ObroVo_DTO.Category;
using PelmeLio;
using PelmeLio.Category;

// A fresh working folder: the SQLite file, the mail pickup folder and the uploaded logos.
var root = Path.Combine(Path.GetTempPath(), "pelmelio-example");
if (Directory.Exists(root))
{
    // The old run's folder is removed because EnsureCreated does nothing when the database file
    // already exists, so an outdated schema would stay.
    Directory.Delete(root, true);
}
// Relative paths such as example.db and mail now resolve inside this folder.
Directory.SetCurrentDirectory(Directory.CreateDirectory(root).FullName);

var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
{
    ["ConnectionStrings:Default"] = "Data Source=example.db",
    ["MailSettings:From"] = "shop@example.test",
    ["MailSettings:PickupDirectory"] = "mail",
}).Build();

using var provider = new ServiceCollection().AddBackEnd(configuration).BuildServiceProvider();
using var scope = provider.CreateScope();
// EnsureCreated builds the tables straight from the model, without migrations.
scope.ServiceProvider.GetRequiredService<LCDbContext>().Database.EnsureCreated();

// The host's part: the request of a signed-in employee.
scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext = new DefaultHttpContext
{
    User = new ClaimsPrincipal(new ClaimsIdentity(
        [new Claim(ClaimTypes.NameIdentifier, Guid.NewGuid().ToString()), new Claim(ClaimTypes.Role, "Employee")], "Bearer"))
};

var categories = scope.ServiceProvider.GetRequiredService<ICategoryRepository>();
foreach (var name in new[] { "Game cards", "Gift cards" })
{
    var logo = new MemoryStream("PNG"u8.ToArray());
    await categories.AddAsync(new AddCategoryDto
    {
        Name = name,
        IsActive = true,
        LogoFile = new FormFile(logo, 0, logo.Length, "logo", "logo.png")
    });
}

foreach (var category in (await categories.GetAllAsync(10, 0, "")).Data)
{
    Console.WriteLine($"{category.Code} {category.Name}");
}
