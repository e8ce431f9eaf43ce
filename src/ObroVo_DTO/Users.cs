/*
 * Account shapes for a password change, for plan membership and for the admin views of normal
 * users and companies. Each list shape, NormalUserDto and CompanyDto, is extended by an Info
 * shape, so a detail view carries every field of the list row plus balance, contact, location
 * names and attachment URLs. CompanyInfoDto also nests its partners. It keeps general, company and
 * director attachments as three separate URL lists, matching the three attachment collections a
 * CompanyModel has.
 */
using ObroVo_DTO.Partner;
using ObroVo_SharedKernal.Enum;

namespace ObroVo_DTO.Users;

public class ResetPasswordDto
{
    public string OldPassword { get; set; }
    public string NewPassword { get; set; }
}

public class UserDto
{
    public Guid Id { get; set; }
    public Guid PlanUserId { get; set; }
    public string Code { get; set; }
    public string Name { get; set; }
}

public class NormalUserDto
{
    public Guid Id { get; set; }
    public string Code { get; set; }
    public string FirstName { get; set; }
    public string? MiddleName { get; set; }
    public string LastName { get; set; }
    /// <summary>
    /// Both ids are nullable, so an account may have no country or city set.
    /// </summary>
    public Guid? CountryId { get; set; }
    public Guid? CityId { get; set; }
    /// <summary>
    /// One of Inactive, Active, Rejected or DeActivated.
    /// </summary>
    public AccountStatus AccountStatus { get; set; }
    public DateTime CreationDate { get; set; }
}

public class NormalUserInfoDto : NormalUserDto
{
    public string? NiceName { get; set; }
    public string Email { get; set; }
    public double Balance { get; set; }
    public string? PassportUrl { get; set; }
    public DateTime? BirthDate { get; set; }
    public string? CityName { get; set; }
    public string? CountryName { get; set; }
    public string? PhoneNumber { get; set; }
    /// <summary>
    /// Defaults to an empty list, so the JSON has [] rather than null when there are no files.
    /// </summary>
    public List<string> AttachmentsUrls { get; set; } = [];
}

public class CompanyDto
{
    public Guid Id { get; set; }
    public string Code { get; set; }
    public string OwnerName { get; set; }
    public string CompanyName { get; set; }
    public string CompanyEmail { get; set; }
    public Guid? CountryId { get; set; }
    public Guid? CityId { get; set; }
    public AccountStatus AccountStatus { get; set; }
    public DateTime CreationDate { get; set; }
}

public class CompanyInfoDto : CompanyDto
{
    public string FirstName { get; set; }
    public string? MiddleName { get; set; }
    public string LastName { get; set; }
    public string? Address { get; set; }
    public double Balance { get; set; }
    public string? RegistrationNo { get; set; }
    public DateTime? RegistrationDate { get; set; }
    public string? DirectorName { get; set; }
    public string? DirectorEmail { get; set; }
    public string? DirectorNationality { get; set; }
    public int EmployeesCount { get; set; }
    public int PartnersCount { get; set; }
    public string? CityName { get; set; }
    public string? CountryName { get; set; }
    public string? PhoneNumber { get; set; }
    public string? CompanyWebsiteLink { get; set; }
    /// <summary>
    /// Each of these lists starts empty rather than null.
    /// </summary>
    public List<PartnerDto> Partners { get; set; } = [];
    public List<string> Attachments { get; set; } = [];
    public List<string> CompanyAttachments { get; set; } = [];
    public List<string> DirectorAttachments { get; set; } = [];
}
