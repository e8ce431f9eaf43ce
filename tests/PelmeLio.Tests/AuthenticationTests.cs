/*
 * Tests sign-up, log-in, sessions, password and email flows through IAuthenticationRepository,
 * checking the results against the stored users, IUserRepository reads and the mails the test host
 * captures. xUnit builds a new class instance for each test, so every test starts with its own
 * TestHost, which Dispose releases afterwards. Repositories and the LCDbContext are resolved from
 * that host on each access. Some tests first fix the caller with host.SignIn, and the logout test
 * also sets the Authorization header, because the repository reads the current user and token from
 * the HTTP context.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.IdentityModel.Tokens;
using ObroVo_Database.Models.Auth;
using ObroVo_Database.SQLConnection;
using ObroVo_DTO.Auth;
using ObroVo_DTO.Users;
using ObroVo_SharedKernal.Enum;
using ObroVo_SharedKernal.Exceptions;
using PelmeLio.Authentication;
using PelmeLio.Users;

namespace PelmeLio.Tests;

public class AuthenticationTests : IDisposable
{
    /// <summary>
    /// Pw is used for every account the tests create; NewPw is the target of the change-password
    /// and reset-password flows.
    /// </summary>
    private const string Pw = "Passw0rd!", NewPw = "N3wPassw0rd!";
    private readonly TestHost host = new();
    private IAuthenticationRepository Auth => host.Get<IAuthenticationRepository>();

    public void Dispose() => host.Dispose();

    private static NormalUserFormDto Person(string first) => new()
    {
        FirstName = first, LastName = "Lee", Email = "ann@x.test", Password = Pw, PhoneNumber = "+1", CityName = "Oslo",
        Attachments = [TestHost.File("id.png", [1])]
    };

    private static CompanyFormDto Firm(string name) => new()
    {
        FirstName = "Bo", LastName = "Owner", Email = "firm@x.test", Password = Pw, CompanyName = name, DirectorName = "Di",
        Attachments = [TestHost.File("a.png", [1])], CompanyAttachments = [TestHost.File("c.png", [2])], DirectorAttachments = [TestHost.File("d.png", [3])]
    };

    /// <summary>
    /// Single throws unless exactly one stored user has the email, so a duplicate sign-up that
    /// slipped through would fail the calling test here.
    /// </summary>
    private Guid Id(string email) => host.Get<LCDbContext>().Users.Single(u => u.Email == email).Id;

    private Task<LogInDto> LogIn(string email, string password = Pw) => Auth.LogInUser(new LogInFormDto { Email = email, Password = password });

    /// <summary>The decoded body of the mail to this address with this subject.</summary>
    private async Task<string> MailAsync(string to, string subject, int atLeast = 1)
    {
        // The mail must contain both the To and Subject header lines; Single throws if no mail, or
        // more than one, matches both.
        var mail = (await host.MailsAsync(atLeast)).Single(m => m.Contains("To: " + to) && m.Contains("Subject: " + subject));
        // Undoes quoted-printable encoding in two passes: first soft line breaks (an "=" at line
        // end) are removed, then each =XX hex pair becomes that character, so "=3D" turns back
        // into "=".
        return Regex.Replace(Regex.Replace(mail, "=\r?\n", ""), "=([0-9A-F]{2})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
    }

    /// <summary>
    /// Lazy match of the first &lt;b&gt;…&lt;/b&gt; pair; an empty string comes back when the body
    /// has none.
    /// </summary>
    private static string Code(string body) => Regex.Match(body, "<b>(.+?)</b>").Groups[1].Value;

    [Fact]
    public async Task SignUpMakesActiveSuperAdminAndWaitingCustomersWithMail()
    {
        Assert.True((await Auth.SignUpSuperAdmin(new SuperAdminFormDto { FirstName = "Sam", LastName = "Root", Email = "root@x.test", Password = Pw })).Succeeded);
        Assert.True((await Auth.SignUpNormalUser(Person("Ann"))).Succeeded);
        Assert.True((await Auth.SignUpCompany(Firm("Firm Ltd"))).Succeeded);

        var root = host.Get<LCDbContext>().Users.Single(u => u.Email == "root@x.test");
        // Codes follow sign-up order, U001 to U003; only the super admin starts Active, while the
        // customer and company wait as Inactive.
        Assert.Equal(("U001", UserType.SuperAdmin, AccountStatus.Active), (root.Code, root.UserType, root.AccountStatus));
        var users = host.Get<IUserRepository>();
        var ann = await users.GetNormalUser(Id("ann@x.test"));
        Assert.Equal(("U002", AccountStatus.Inactive, "+1", "Oslo", 1), (ann.Code, ann.AccountStatus, ann.PhoneNumber, ann.CityName, ann.AttachmentsUrls.Count));
        var firm = await users.GetCompany(Id("firm@x.test"));
        Assert.Equal(("U003", "Firm Ltd", "Di", 1, 1, 1), (firm.Code, firm.CompanyName, firm.DirectorName, firm.Attachments.Count, firm.CompanyAttachments.Count, firm.DirectorAttachments.Count));
        // An atLeast of 2 is passed to MailsAsync, and among the mails returned only the one to
        // Ann with this subject is checked for her full name.
        Assert.Contains("Dear Ann Lee", await MailAsync("ann@x.test", "Confirm email", 2));
        // Same email as Ann's existing account, so this sign-up must fail.
        Assert.False((await Auth.SignUpNormalUser(Person("Again"))).Succeeded);
    }

    [Fact]
    public async Task ReSubmitReplacesARejectedFormOnly()
    {
        await Auth.SignUpNormalUser(Person("Ann"));
        await Auth.SignUpCompany(Firm("Firm Ltd"));
        // Ann's form is still Inactive, not Rejected, so resubmitting it is refused.
        await Assert.ThrowsAsync<ValidException>(() => Auth.ReSubmitNormalUserAsync(Person("Anna")));
        var users = host.Get<IUserRepository>();
        await users.RejectUser(Id("ann@x.test"), "Blurry");
        await users.RejectUser(Id("firm@x.test"), "Blurry");

        // After rejection the resubmit overwrites the form: the new first name and company name
        // show up and the status goes back to Inactive.
        await Auth.ReSubmitNormalUserAsync(Person("Anna"));
        await Auth.ReSubmitCompanyAsync(Firm("Firm Two"));
        var ann = await users.GetNormalUser(Id("ann@x.test"));
        Assert.Equal(("Anna", AccountStatus.Inactive, 1), (ann.FirstName, ann.AccountStatus, ann.AttachmentsUrls.Count));
        var firm = await users.GetCompany(Id("firm@x.test"));
        Assert.Equal(("Firm Two", AccountStatus.Inactive, 1), (firm.CompanyName, firm.AccountStatus, firm.CompanyAttachments.Count));
        // Exactly four mails are expected over the whole flow.
        Assert.Equal(4, (await host.MailsAsync(4)).Count);
    }

    [Fact]
    public async Task LogInGivesSignedTokenAndStartsASession()
    {
        var customer = await host.AddCustomerAsync("cu@x.test");
        var login = await LogIn("cu@x.test");
        // The token carries a "Bearer " prefix, cut off by the range; the issuer, audience and key
        // given here must match the host's JWT settings or ValidateToken throws.
        var principal = new JwtSecurityTokenHandler().ValidateToken(login.Token["Bearer ".Length..], new TokenValidationParameters
        {
            ValidIssuer = "test", ValidAudience = "test",
            IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes("a-test-secret-that-is-long-enough-for-hs256"))
        }, out _);
        // The token's NameIdentifier claim is the user id and its Role claim is NormalUser for a
        // customer.
        Assert.Equal((customer.Id.ToString(), "NormalUser"), (principal.FindFirstValue(ClaimTypes.NameIdentifier), principal.FindFirstValue(ClaimTypes.Role)));
        Assert.NotEmpty(login.RefreshToken);
        // A log-in also records a session, which CheckIfUserSignInAsync reports.
        Assert.True(await Auth.CheckIfUserSignInAsync(customer.Id));

        await Auth.SignUpSuperAdmin(new SuperAdminFormDto { FirstName = "Sam", LastName = "Root", Email = "root@x.test", Password = Pw });
        var admin = await Auth.LogInSuperAdmin(new LogInFormDto { Email = "root@x.test", Password = Pw });
        Assert.Equal(Id("root@x.test"), admin.UserId);
    }

    [Fact]
    public async Task LogInRefusesWrongPasswordInactiveAccountAndCustomerAsAdmin()
    {
        await host.AddCustomerAsync("cu@x.test");
        await host.AddCustomerAsync("wait@x.test", accountStatus: AccountStatus.Inactive);
        Assert.Equal("Wrong email or password", (await Assert.ThrowsAsync<ValidException>(() => LogIn("cu@x.test", "Wrong1!"))).Message);
        Assert.Equal("The account is not active", (await Assert.ThrowsAsync<ValidException>(() => LogIn("wait@x.test"))).Message);
        // A customer's valid credentials are still refused by the super-admin log-in.
        await Assert.ThrowsAsync<ValidException>(() => Auth.LogInSuperAdmin(new LogInFormDto { Email = "cu@x.test", Password = Pw }));
    }

    [Fact]
    public async Task RefreshGivesANewPairAndEndsTheOldSession()
    {
        var customer = await host.AddCustomerAsync("cu@x.test");
        var login = await LogIn("cu@x.test");
        var next = await Auth.RefreshToken(login.RefreshToken);
        Assert.Equal(customer.Id, next.UserId);
        // Both the access token and the refresh token change on refresh.
        Assert.NotEqual((login.Token, login.RefreshToken), (next.Token, next.RefreshToken));
        // The used refresh token is refused afterwards, so each refresh token works once.
        await Assert.ThrowsAsync<UnauthorizedException>(() => Auth.RefreshToken(login.RefreshToken));
        await Auth.RefreshToken(next.RefreshToken);
    }

    [Fact]
    public async Task LogOutEndsTheCallersSessionAndResetEndsAll()
    {
        var customer = await host.AddCustomerAsync("cu@x.test");
        var first = await LogIn("cu@x.test");
        var second = await LogIn("cu@x.test");
        // The caller identity and the Authorization header together pick which session LogOutAsync
        // ends: here the one belonging to the first log-in's token.
        host.SignIn(customer.Id, "NormalUser");
        host.Get<IHttpContextAccessor>().HttpContext!.Request.Headers.Authorization = first.Token;

        await Auth.LogOutAsync();
        // The same token is refused once its session has ended.
        await Assert.ThrowsAsync<UnauthorizedException>(() => Auth.LogOutAsync());
        await Assert.ThrowsAsync<UnauthorizedException>(() => Auth.RefreshToken(first.RefreshToken));
        // The second log-in's session is still open, so the user still counts as signed in.
        Assert.True(await Auth.CheckIfUserSignInAsync(customer.Id));

        // Ending all sessions requires the account's password.
        await Assert.ThrowsAsync<ValidException>(() => Auth.ResetAllSessionAsync("cu@x.test", "Wrong1!"));
        await Auth.ResetAllSessionAsync("cu@x.test", Pw);
        Assert.False(await Auth.CheckIfUserSignInAsync(customer.Id));
        // Every session is gone, so even the second log-in's refresh token is refused.
        await Assert.ThrowsAsync<UnauthorizedException>(() => Auth.RefreshToken(second.RefreshToken));
    }

    [Fact]
    public async Task ChangePasswordNeedsTheOldOne()
    {
        var customer = await host.AddCustomerAsync("cu@x.test");
        host.SignIn(customer.Id, "NormalUser");
        await Assert.ThrowsAsync<ValidException>(() => Auth.ChangePasswordAsync(new ResetPasswordDto { OldPassword = "Wrong1!", NewPassword = NewPw }));
        await Auth.ChangePasswordAsync(new ResetPasswordDto { OldPassword = Pw, NewPassword = NewPw });
        await LogIn("cu@x.test", NewPw);
        // The old password no longer works after the change.
        await Assert.ThrowsAsync<ValidException>(() => LogIn("cu@x.test"));
    }

    [Fact]
    public async Task ConfirmEmailTakesTheMailedCode()
    {
        await host.AddCustomerAsync("cu@x.test");
        await Auth.RequestConfirmEmailAsync("cu@x.test");
        var code = Code(await MailAsync("cu@x.test", "Confirm email"));
        // Appending a character makes the mailed code wrong, which must be refused before the real
        // code is used.
        await Assert.ThrowsAsync<ValidException>(() => Auth.ConfirmEmailAsync("cu@x.test", code + "x"));
        await Auth.ConfirmEmailAsync("cu@x.test", code);
        Assert.True((await host.Get<UserManager<UserModel>>().FindByEmailAsync("cu@x.test"))!.EmailConfirmed);
    }

    [Fact]
    public async Task ResetPasswordTakesTheMailedCode()
    {
        await host.AddCustomerAsync("cu@x.test");
        // An unknown email gives NotFoundException rather than a silent success.
        await Assert.ThrowsAsync<NotFoundException>(() => Auth.RequestResetPasswordAsync("nobody@x.test"));
        await Auth.RequestResetPasswordAsync("cu@x.test");
        await Auth.ResetPasswordAsync("cu@x.test", Code(await MailAsync("cu@x.test", "Reset password")), NewPw);
        await LogIn("cu@x.test", NewPw);
    }

    [Fact]
    public async Task CurrentUserIsTrackedAndActiveIsChecked()
    {
        // With nobody signed in, there is no current user.
        await Assert.ThrowsAsync<UnauthorizedException>(() => Auth.GetCurrentUser());
        var customer = await host.AddCustomerAsync("cu@x.test");
        var waiting = await host.AddCustomerAsync("wait@x.test", accountStatus: AccountStatus.Inactive);
        host.SignIn(customer.Id, "NormalUser");
        // Same checks reference identity: the user GetCurrentUser returns must be the very entity
        // this LCDbContext tracks, which holds only if both share one context instance.
        Assert.Same(await host.Get<LCDbContext>().Users.FindAsync(customer.Id), await Auth.GetCurrentUser());
        Assert.True(await Auth.CheckIfUserActiveAsync(customer.Id));
        Assert.False(await Auth.CheckIfUserActiveAsync(waiting.Id));
    }
}
