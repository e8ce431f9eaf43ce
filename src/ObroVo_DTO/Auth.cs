/*
 * Input and result shapes for AuthenticationRepository's sign-up and login. Both customer forms
 * extend CustomerFormDto, so the shared sign-up and fill steps accept either one. The super admin
 * form stands alone, with only names, email and password.
 */
using Microsoft.AspNetCore.Http;
using ObroVo_SharedKernal.Enum;

namespace ObroVo_DTO.Auth;

public class SuperAdminFormDto
{
    public string FirstName { get; set; }
    public string? MiddleName { get; set; }
    public string LastName { get; set; }
    public string Email { get; set; }
    public string Password { get; set; }
}

// The fields both customer sign-up forms carry; Email and Password also name the account on resubmit.
public abstract class CustomerFormDto
{
    public string FirstName { get; set; }
    public string? MiddleName { get; set; }
    public string LastName { get; set; }
    public string Email { get; set; }
    public string Password { get; set; }
    public string? PhoneNumber { get; set; }
    public Guid? CountryId { get; set; }
    public Guid? CityId { get; set; }
    public string? CountryName { get; set; }
    public string? CityName { get; set; }
    /// <summary>
    /// Empty by default, so a form posted without files yields no attachments rather than a null
    /// list.
    /// </summary>
    public List<IFormFile> Attachments { get; set; } = [];
}

public class NormalUserFormDto : CustomerFormDto
{
    public string? NiceName { get; set; }
    public DateTime? BirthDate { get; set; }
    public IFormFile? PassportFile { get; set; }
}

public class CompanyFormDto : CustomerFormDto
{
    public string CompanyName { get; set; }
    public string? Address { get; set; }
    public string? CompanyWebsiteLink { get; set; }
    public string? RegistrationNo { get; set; }
    public DateTime? RegistrationDate { get; set; }
    public string? DirectorName { get; set; }
    public string? DirectorEmail { get; set; }
    public string? DirectorNationality { get; set; }
    /// <summary>
    /// Not nullable, so an omitted count arrives as 0.
    /// </summary>
    public int EmployeesCount { get; set; }
    public int PartnersCount { get; set; }
    /// <summary>
    /// Both company file lists are empty by default, like Attachments.
    /// </summary>
    public List<IFormFile> CompanyAttachments { get; set; } = [];
    public List<IFormFile> DirectorAttachments { get; set; } = [];
}

public class LogInFormDto
{
    public string Email { get; set; }
    public string Password { get; set; }
}

public class LogInDto
{
    public Guid Id { get; set; }
    public UserType UserType { get; set; }
    /// <summary>
    /// Carries the "Bearer " prefix as stored for the session. ExpireDate is the token's UTC
    /// expiry, one day after login.
    /// </summary>
    public string Token { get; set; }
    public DateTime ExpireDate { get; set; }
    public string RefreshToken { get; set; }
}
