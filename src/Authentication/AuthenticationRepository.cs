using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using ObroVo_Database.Models.Auth;
using ObroVo_DTO.Auth;
using ObroVo_DTO.Users;
using ObroVo_SharedKernal.Exceptions;

namespace PelmeLio.Authentication;

public class AuthenticationRepository : IAuthenticationRepository
{
    private readonly UserManager<UserModel> userManager;
    private readonly IHttpContextAccessor httpContextAccessor;

    public AuthenticationRepository(UserManager<UserModel> userManager, IHttpContextAccessor httpContextAccessor)
    {
        this.userManager = userManager;
        this.httpContextAccessor = httpContextAccessor;
    }

    /// <summary>
    /// The caller named by the request's NameIdentifier claim, tracked by the request's LCDbContext
    /// so that callers can change it and save.
    /// </summary>
    public async Task<UserModel> GetCurrentUser()
    {
        var principal = httpContextAccessor.HttpContext?.User;
        if (principal?.Identity?.IsAuthenticated != true)
        {
            throw new UnauthorizedException("User is not Authenticated");
        }
        return await userManager.GetUserAsync(principal) ?? throw new NotFoundException("User Not Found");
    }

    public Task<IdentityResult> SignUpSuperAdmin(SuperAdminFormDto formDto) => throw new NotImplementedException();
    public Task<IdentityResult> SignUpNormalUser(NormalUserFormDto formDto) => throw new NotImplementedException();
    public Task ReSubmitNormalUserAsync(NormalUserFormDto formDto) => throw new NotImplementedException();
    public Task<IdentityResult> SignUpCompany(CompanyFormDto formDto) => throw new NotImplementedException();
    public Task ReSubmitCompanyAsync(CompanyFormDto formDto) => throw new NotImplementedException();
    public Task<LogInDto> LogInUser(LogInFormDto formDto) => throw new NotImplementedException();
    public Task ResetAllSessionAsync(string email, string password) => throw new NotImplementedException();
    public Task<TokenModel> LogInSuperAdmin(LogInFormDto formDto) => throw new NotImplementedException();
    public Task ChangePasswordAsync(ResetPasswordDto passwordDto) => throw new NotImplementedException();
    public Task<TokenModel> RefreshToken(string OldToken) => throw new NotImplementedException();
    public Task ResetPasswordAsync(string email, string token, string newPassword) => throw new NotImplementedException();
    public Task ConfirmEmailAsync(string email, string token) => throw new NotImplementedException();
    public Task RequestConfirmEmailAsync(string email) => throw new NotImplementedException();
    public Task RequestResetPasswordAsync(string email) => throw new NotImplementedException();
    public Task<bool> CheckIfUserActiveAsync(Guid userId) => throw new NotImplementedException();
    public Task<bool> CheckIfUserSignInAsync(Guid userId) => throw new NotImplementedException();
    public Task LogOutAsync() => throw new NotImplementedException();
}
