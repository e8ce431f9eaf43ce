/*
 * Declares the account contract for sign-up, log-in, token refresh, password and
 * email-confirmation flows, and session checks. Every member is asynchronous. Sign-up methods
 * report their outcome through ASP.NET Core Identity's IdentityResult, while log-in and refresh
 * return token data as LogInDto or TokenModel. Each ReSubmit method takes the same form type as
 * its matching sign-up method.
 */
using ObroVo_Database.Models.Auth;
using ObroVo_DTO.Auth;
using ObroVo_DTO.Users;
using Microsoft.AspNetCore.Identity;

namespace PelmeLio.Authentication;

public interface IAuthenticationRepository
{
    Task<IdentityResult> SignUpSuperAdmin(SuperAdminFormDto formDto);
    Task<IdentityResult> SignUpNormalUser(NormalUserFormDto formDto);
    Task ReSubmitNormalUserAsync(NormalUserFormDto formDto);
    Task<IdentityResult> SignUpCompany(CompanyFormDto formDto);
    Task ReSubmitCompanyAsync(CompanyFormDto formDto);

    Task<LogInDto> LogInUser(LogInFormDto formDto);
    Task ResetAllSessionAsync(string email, string password);
    Task<TokenModel> LogInSuperAdmin(LogInFormDto formDto);
    Task ChangePasswordAsync(ResetPasswordDto passwordDto);

    Task<TokenModel> RefreshToken(string OldToken);
    Task<UserModel> GetCurrentUser();
    Task ResetPasswordAsync(string email, string token, string newPassword);
    Task ConfirmEmailAsync(string email, string token);
    Task RequestConfirmEmailAsync(string email);
    Task RequestResetPasswordAsync(string email);
    Task<bool> CheckIfUserActiveAsync(Guid userId);
    Task<bool> CheckIfUserSignInAsync(Guid userId);
    Task LogOutAsync();
}
