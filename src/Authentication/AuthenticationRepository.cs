/*
 * Manages accounts through LCDbContext and Identity's UserManager: sign-up, resubmission after
 * rejection, login, token refresh, logout, password change and reset, and email confirmation.
 * Normal users and companies share SignUpAsync and FillCustomerAsync, which puts the account back
 * to Inactive and marks old files deleted before saving new ones. CheckCredentialsAsync finds a
 * valid user by normalized email and checks the password, and CheckActiveAsync adds the Active
 * rule for login. A session is a TokenModel row that counts while IsValid is true. Refresh, logout
 * and ResetAllSessionAsync end sessions by clearing that flag.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
using Microsoft.IdentityModel.Tokens;
using ObroVo_Database.Models.Auth;
using ObroVo_Database.SQLConnection;
using ObroVo_DTO.Auth;
using ObroVo_DTO.Mail;
using ObroVo_DTO.Users;
using ObroVo_Services.MailService;
using ObroVo_SharedKernal.Enum;
using ObroVo_SharedKernal.Exceptions;
using ObroVo_SharedKernal.Helper;
using ObroVo_SharedKernal.Resource;
using PelmeLio.Util.FileUtil;

namespace PelmeLio.Authentication;

public class AuthenticationRepository : IAuthenticationRepository
{
    private readonly LCDbContext context;
    private readonly IMailService mailService;
    private readonly IConfiguration configuration;
    private readonly UserManager<UserModel> userManager;
    private readonly IWebHostEnvironment hostingEnvironment;
    private readonly IHttpContextAccessor httpContextAccessor;
    private readonly IStringLocalizer<SharedResource> sharedLocalizer;

    public AuthenticationRepository(UserManager<UserModel> userManager, IHttpContextAccessor httpContextAccessor,
        LCDbContext context, IConfiguration configuration, IMailService mailService, IWebHostEnvironment hostingEnvironment,
        IStringLocalizer<SharedResource> sharedLocalizer)
    {
        this.userManager = userManager;
        this.httpContextAccessor = httpContextAccessor;
        this.context = context;
        this.configuration = configuration;
        this.mailService = mailService;
        this.hostingEnvironment = hostingEnvironment;
        this.sharedLocalizer = sharedLocalizer;
    }

    /// <summary>
    /// The caller named by the request's NameIdentifier claim, tracked by the request's LCDbContext
    /// so that callers can change it and save.
    /// </summary>
    public async Task<UserModel> GetCurrentUser()
    {
        var principal = httpContextAccessor.HttpContext?.User;
        // The != true test treats a missing HttpContext, a missing identity and an unauthenticated
        // one alike: each leaves the comparison null or false, so all three throw
        // UnauthorizedException.
        if (principal?.Identity?.IsAuthenticated != true)
        {
            throw new UnauthorizedException("User is not Authenticated");
        }
        // GetUserAsync looks the user up by the principal's user-id claim. An authenticated caller
        // whose id matches no stored user ends in NotFoundException, not a null result.
        return await userManager.GetUserAsync(principal) ?? throw new NotFoundException("User Not Found");
    }

    public async Task<IdentityResult> SignUpSuperAdmin(SuperAdminFormDto formDto)
    {
        // Super admins share the customers' numbering. They are created Active, so LogInSuperAdmin
        // accepts them at once, and they get no confirmation mail.
        var (code, number) = await NextCodeAsync();
        var user = new UserModel
        {
            UserName = formDto.Email,
            Email = formDto.Email,
            FirstName = formDto.FirstName,
            MiddleName = formDto.MiddleName,
            LastName = formDto.LastName,
            Code = code,
            IncrementNumber = number,
            UserType = UserType.SuperAdmin,
            AccountStatus = AccountStatus.Active,
        };
        // Identity's validation failures, such as password rules or a taken user name, come back
        // in the result rather than as exceptions.
        return await userManager.CreateAsync(user, formDto.Password);
    }

    /// <summary>
    /// The new customer waits as Inactive for staff approval and is mailed an email confirmation code.
    /// </summary>
    public async Task<IdentityResult> SignUpNormalUser(NormalUserFormDto formDto)
    {
        var user = new NormalUserModel { UserType = UserType.NormalUser };
        await FillNormalUserAsync(user, formDto);
        return await SignUpAsync(user, formDto);
    }

    public async Task<IdentityResult> SignUpCompany(CompanyFormDto formDto)
    {
        var user = new CompanyModel { UserType = UserType.Company };
        await FillCompanyAsync(user, formDto);
        return await SignUpAsync(user, formDto);
    }

    /// <summary>
    /// The account is named by the form's email and password. Its fields and files are replaced (old
    /// files soft-deleted) and it waits for approval again.
    /// </summary>
    public async Task ReSubmitNormalUserAsync(NormalUserFormDto formDto)
    {
        // Loading Attachments with the user lets FillCustomerAsync find the existing files it
        // marks as deleted.
        NormalUserModel user = await CheckCredentialsAsync(context.NormalUser.Include(u => u.Attachments), formDto.Email, formDto.Password);
        CheckRejected(user);
        await FillNormalUserAsync(user, formDto);
        // One save writes the changed fields, the files marked deleted and the new attachment rows
        // together.
        await context.SaveChangesAsync();
    }

    public async Task ReSubmitCompanyAsync(CompanyFormDto formDto)
    {
        CompanyModel user = await CheckCredentialsAsync(context.Company.Include(u => u.Attachments).Include(u => u.CompanyAttachments)
            .Include(u => u.DirectorAttachments), formDto.Email, formDto.Password);
        CheckRejected(user);
        await FillCompanyAsync(user, formDto);
        await context.SaveChangesAsync();
    }

    public async Task<LogInDto> LogInUser(LogInFormDto formDto)
    {
        UserModel user = await CheckActiveAsync(context.Users, formDto);
        TokenModel token = await StartSessionAsync(user);

        return new LogInDto
        {
            Id = user.Id,
            UserType = user.UserType,
            Token = token.Token,
            ExpireDate = token.ExpireDate,
            RefreshToken = token.RefreshToken,
        };
    }

    public async Task<TokenModel> LogInSuperAdmin(LogInFormDto formDto)
    {
        // The filter makes a correct login by a non-super-admin fail like a wrong password, since
        // CheckCredentialsAsync then finds no row.
        return await StartSessionAsync(await CheckActiveAsync(context.Users.Where(u => u.UserType == UserType.SuperAdmin), formDto));
    }

    public async Task ResetAllSessionAsync(string email, string password)
    {
        // The account's password is required before all of its sessions are ended.
        UserModel user = await CheckCredentialsAsync(context.Users, email, password);

        // ExecuteUpdateAsync runs as one UPDATE in the database without SaveChangesAsync. Token
        // entities this context already tracks keep their old values in memory.
        await context.Token.Where(t => t.IsValid && t.UserId == user.Id)
            .ExecuteUpdateAsync(s => s.SetProperty(t => t.IsValid, false).SetProperty(t => t.DeleteDate, DateTime.UtcNow));
    }

    public async Task ChangePasswordAsync(ResetPasswordDto passwordDto)
    {
        UserModel user = await GetCurrentUser();
        // A wrong old password, or a new one that breaks the rules, becomes a ValidException
        // carrying Identity's messages.
        CheckResult(await userManager.ChangePasswordAsync(user, passwordDto.OldPassword, passwordDto.NewPassword));
    }

    /// <summary>
    /// A live session's refresh token ends that session and starts a new one for the same user.
    /// </summary>
    public async Task<TokenModel> RefreshToken(string OldToken)
    {
        // Only a valid session matches, so a refresh token works once: after a refresh its row is
        // invalid, and a second use throws SessionEnded.
        TokenModel session = await context.Token.Where(t => t.IsValid && t.RefreshToken == OldToken).FirstOrDefaultAsync()
            ?? throw new UnauthorizedException(sharedLocalizer[ErrorMessages.SessionEnded]);
        UserModel user = await context.Users.FirstAsync(u => u.Id == session.UserId);

        // The old session is only changed in memory here. The SaveChangesAsync inside
        // StartSessionAsync writes its end together with the new session row.
        session.IsValid = false;
        session.DeleteDate = DateTime.UtcNow;

        return await StartSessionAsync(user);
    }

    public async Task ResetPasswordAsync(string email, string token, string newPassword)
    {
        UserModel user = await FindUserAsync(email);
        // The token is the one RequestResetPasswordAsync mailed. If Identity rejects it,
        // CheckResult turns that into a ValidException.
        CheckResult(await userManager.ResetPasswordAsync(user, token, newPassword));
    }

    public async Task ConfirmEmailAsync(string email, string token)
    {
        UserModel user = await FindUserAsync(email);
        CheckResult(await userManager.ConfirmEmailAsync(user, token));
    }

    public async Task RequestConfirmEmailAsync(string email)
    {
        await SendConfirmEmailAsync(await FindUserAsync(email));
    }

    /// <summary>
    /// Mails Identity's reset token; ResetPasswordAsync takes it back.
    /// </summary>
    public async Task RequestResetPasswordAsync(string email)
    {
        UserModel user = await FindUserAsync(email);
        string token = await userManager.GeneratePasswordResetTokenAsync(user);

        // The template takes {0} as the full name and {1} as the reset token.
        await SendMailAsync(user.Email, "Reset password", Constants.ResetPasswordTemplatePath, user.FullName, token);
    }

    public async Task<bool> CheckIfUserActiveAsync(Guid userId)
    {
        return await context.Users.Where(u => u.IsValid && u.Id == userId && u.AccountStatus == AccountStatus.Active).AnyAsync();
    }

    public async Task<bool> CheckIfUserSignInAsync(Guid userId)
    {
        // Any IsValid session row counts; its ExpireDate is not compared with the current time.
        return await context.Token.Where(t => t.IsValid && t.UserId == userId).AnyAsync();
    }

    /// <summary>
    /// Ends the session whose token the request carries in its Authorization header.
    /// </summary>
    public async Task LogOutAsync()
    {
        // The whole header value is compared, so it must be the stored token with its "Bearer "
        // prefix. With no request the token is null and no session matches.
        string token = httpContextAccessor.HttpContext?.Request.Headers.Authorization.ToString();

        TokenModel session = await context.Token.Where(t => t.IsValid && t.Token == token).FirstOrDefaultAsync()
            ?? throw new UnauthorizedException(sharedLocalizer[ErrorMessages.SessionEnded]);

        session.IsValid = false;
        session.DeleteDate = DateTime.UtcNow;
        await context.SaveChangesAsync();
    }

    private async Task<IdentityResult> SignUpAsync(UserModel user, CustomerFormDto formDto)
    {
        (user.Code, user.IncrementNumber) = await NextCodeAsync();
        user.UserName = formDto.Email;
        user.Email = formDto.Email;
        IdentityResult result = await userManager.CreateAsync(user, formDto.Password);

        // Only a created user gets the confirmation mail; a failed result returns with nothing
        // sent.
        if (result.Succeeded)
        {
            await SendConfirmEmailAsync(user);
        }
        return result;
    }

    /// <summary>
    /// "U00" and one past the largest IncrementNumber of the valid users, one numbering for every kind.
    /// </summary>
    private async Task<(string, int)> NextCodeAsync()
    {
        var maxValue = 0;
        // The AnyAsync check comes first because MaxAsync over an empty int sequence throws rather
        // than returning zero. With no valid users the first code is "U001".
        if (await context.Users.Where(u => u.IsValid).AnyAsync())
        {
            maxValue = await context.Users.Where(u => u.IsValid).MaxAsync(u => u.IncrementNumber);
        }
        // The number is appended, not padded: a maximum of 5 gives ("U006", 6), and a maximum of
        // 12 gives ("U0013", 13). Users no longer valid are left out.
        return ("U00" + (maxValue + 1), maxValue + 1);
    }

    /// <summary>
    /// Sets the form's fields and puts the customer back to Inactive. Files already held are
    /// soft-deleted and the form's files saved in their place.
    /// </summary>
    private async Task FillCustomerAsync(UserModel user, CustomerFormDto formDto)
    {
        user.FirstName = formDto.FirstName;
        user.MiddleName = formDto.MiddleName;
        user.LastName = formDto.LastName;
        user.PhoneNumber = formDto.PhoneNumber;
        user.CountryId = formDto.CountryId;
        user.CityId = formDto.CityId;
        user.CountryName = formDto.CountryName;
        user.CityName = formDto.CityName;
        // Every fill, at sign-up or on resubmit, sets the account back to Inactive to wait for
        // approval.
        user.AccountStatus = AccountStatus.Inactive;

        // The old attachment rows stay in the collection, marked invalid, next to the new ones
        // added below.
        RemoveFiles(user.Attachments);
        user.Attachments.AddRange((await FileManagement.SaveFiles(formDto.Attachments, FileKind.Image)).Select(url => new AttachmentModel { FileUrl = url }));
    }

    private async Task FillNormalUserAsync(NormalUserModel user, NormalUserFormDto formDto)
    {
        await FillCustomerAsync(user, formDto);
        user.NiceName = formDto.NiceName;
        user.BirthDate = formDto.BirthDate;
        // A form without a passport file sets PassportUrl to null, dropping any earlier passport.
        user.PassportUrl = formDto.PassportFile == null ? null : await FileManagement.SaveFile(formDto.PassportFile, FileKind.Image);
    }

    private async Task FillCompanyAsync(CompanyModel user, CompanyFormDto formDto)
    {
        await FillCustomerAsync(user, formDto);
        user.CompanyName = formDto.CompanyName;
        user.Address = formDto.Address;
        user.CompanyWebsiteLink = formDto.CompanyWebsiteLink;
        user.RegistrationNo = formDto.RegistrationNo;
        user.RegistrationDate = formDto.RegistrationDate;
        user.DirectorName = formDto.DirectorName;
        user.DirectorEmail = formDto.DirectorEmail;
        user.DirectorNationality = formDto.DirectorNationality;
        user.EmployeesCount = formDto.EmployeesCount;
        user.PartnersCount = formDto.PartnersCount;

        RemoveFiles(user.CompanyAttachments);
        RemoveFiles(user.DirectorAttachments);
        user.CompanyAttachments.AddRange((await FileManagement.SaveFiles(formDto.CompanyAttachments, FileKind.Image)).Select(url => new CompanyAttachmentModel { FileUrl = url }));
        user.DirectorAttachments.AddRange((await FileManagement.SaveFiles(formDto.DirectorAttachments, FileKind.Image)).Select(url => new DirectorAttachmentModel { FileUrl = url }));
    }

    private static void RemoveFiles(IEnumerable<FileModel> files)
    {
        // Files already marked deleted are skipped, so they keep their first DeleteDate.
        foreach (FileModel file in files.Where(f => f.IsValid))
        {
            file.IsValid = false;
            file.DeleteDate = DateTime.UtcNow;
        }
    }

    private void CheckRejected(UserModel user)
    {
        // Only a Rejected account may resubmit; Inactive and Active accounts get
        // OnlyRejectedCanResubmit.
        if (user.AccountStatus != AccountStatus.Rejected)
        {
            throw new ValidException(sharedLocalizer[ErrorMessages.OnlyRejectedCanResubmit]);
        }
    }

    /// <summary>
    /// The valid user of this email among users, when the password is theirs.
    /// </summary>
    private async Task<T> CheckCredentialsAsync<T>(IQueryable<T> users, string email, string password) where T : UserModel
    {
        // Normalizing the given email makes the lookup match the stored NormalizedEmail whatever
        // case was typed.
        string normalizedEmail = userManager.NormalizeEmail(email);
        T? user = await users.Where(u => u.IsValid && u.NormalizedEmail == normalizedEmail).FirstOrDefaultAsync();

        // An unknown email and a wrong password throw the same message. The password is checked
        // only when a user was found.
        if (user == null || !await userManager.CheckPasswordAsync(user, password))
        {
            throw new ValidException(sharedLocalizer[ErrorMessages.WrongEmailOrPassword]);
        }
        return user;
    }

    private async Task<UserModel> FindUserAsync(string email)
    {
        string normalizedEmail = userManager.NormalizeEmail(email);
        // Unlike CheckCredentialsAsync, no password is needed here, and a missing user is a
        // NotFoundException rather than a ValidException.
        return await context.Users.Where(u => u.IsValid && u.NormalizedEmail == normalizedEmail).FirstOrDefaultAsync()
            ?? throw new NotFoundException(sharedLocalizer[ErrorMessages.UserNotFound]);
    }

    private async Task<UserModel> CheckActiveAsync(IQueryable<UserModel> users, LogInFormDto formDto)
    {
        UserModel user = await CheckCredentialsAsync(users, formDto.Email, formDto.Password);

        // Status is checked after the password, so AccountNotActive is reported only to someone
        // who knows the account's password.
        if (user.AccountStatus != AccountStatus.Active)
        {
            throw new ValidException(sharedLocalizer[ErrorMessages.AccountNotActive]);
        }
        return user;
    }

    /// <summary>
    /// A new session row: a bearer token signed like PermissionRepo's staff token and a random
    /// refresh token. Saves whatever else is tracked too.
    /// </summary>
    private async Task<TokenModel> StartSessionAsync(UserModel user)
    {
        // NameIdentifier carries the id GetCurrentUser reads back, and Role carries the UserType
        // name. The random Jti keeps two tokens for one user from being identical.
        List<Claim> claims = new(3) { new Claim(ClaimTypes.NameIdentifier, user.Id.ToString()), new Claim(JwtRegisteredClaimNames.Jti, Guid.NewGuid().ToString()), new Claim(ClaimTypes.Role, user.UserType.ToString()) };
        JwtSecurityToken authToken = GetToken(claims);

        var session = new TokenModel
        {
            UserId = user.Id,
            Token = "Bearer " + new JwtSecurityTokenHandler().WriteToken(authToken),
            ExpireDate = authToken.ValidTo,
            RefreshToken = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
        };
        await context.Token.AddAsync(session);
        await context.SaveChangesAsync();
        return session;
    }

    private JwtSecurityToken GetToken(IEnumerable<Claim> authClaims)
    {
        // The key is the UTF-8 bytes of JwtConfig:secret. When that setting is absent, GetBytes
        // receives null and throws ArgumentNullException.
        SigningCredentials signingCredentials = new(new SymmetricSecurityKey(System.Text.Encoding.UTF8.GetBytes(configuration["JwtConfig:secret"])), SecurityAlgorithms.HmacSha256);

        return new JwtSecurityToken(issuer: configuration["JwtConfig:validIssuer"], audience: configuration["JwtConfig:validAudience"],
            claims: authClaims, expires: DateTime.UtcNow.AddDays(1), signingCredentials: signingCredentials);
    }

    private static void CheckResult(IdentityResult result)
    {
        if (!result.Succeeded)
        {
            // All Identity errors become one message: errors "A" and "B" give "A, B".
            throw new ValidException(string.Join(", ", result.Errors.Select(e => e.Description)));
        }
    }

    private async Task SendConfirmEmailAsync(UserModel user)
    {
        string token = await userManager.GenerateEmailConfirmationTokenAsync(user);

        // The template takes {0} as the full name and {1} as the confirmation token.
        await SendMailAsync(user.Email, "Confirm email", Constants.ConfirmEmailTemplatePath, user.FullName, token);
    }

    private async Task SendMailAsync(string email, string subject, string templatePath, params object[] values)
    {
        // Plain concatenation joins the paths, so the template path must begin with its own
        // separator. A missing template throws before any mail is queued.
        var reader = new StreamReader(hostingEnvironment.WebRootPath + templatePath);
        var body = await reader.ReadToEndAsync();
        reader.Close();

        // Not awaited, as the other repositories send theirs.
        _ = mailService.SendEmailAsync(new MailRequest
        {
            Body = string.Format(body, values),
            Subject = subject,
            ToEmails = new List<string> { email }
        });
    }
}
