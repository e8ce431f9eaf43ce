/*
 * Identity and account entities. UserModel extends the ASP.NET Core Identity user with a Guid key
 * and holds the fields that normal users and companies share; the two derived models add their
 * own. The file rows take their URL from FileModel and their audit fields from BaseModel, and
 * differ only in the owner key they point at. The one-to-many links that lack a back-navigation
 * are wired in LCDbContext.OnModelCreating.
 */
using Microsoft.AspNetCore.Identity;
using ObroVo_Database.Models.Base;
using ObroVo_SharedKernal.Enum;

namespace ObroVo_Database.Models.Auth;

public class UserModel : IdentityUser<Guid>
{
    /// <summary>
    /// UserModel derives from IdentityUser, not BaseModel, so it needs its own validity flag. A new
    /// account starts valid.
    /// </summary>
    public bool IsValid { get; set; } = true;
    public string Code { get; set; }
    public int IncrementNumber { get; set; }
    public string FirstName { get; set; }
    public string? MiddleName { get; set; }
    public string LastName { get; set; }
    // Computed by the database from the name parts, so queries can filter and sort on it.
    public string FullName { get; private set; }
    public double Balance { get; set; }
    public double CardValue { get; set; }
    public AccountStatus AccountStatus { get; set; }
    public UserType UserType { get; set; }
    /// <summary>
    /// Set from UtcNow when the object is constructed. On load, EF overwrites it with the stored
    /// value.
    /// </summary>
    public DateTime CreationDate { get; set; } = DateTime.UtcNow;
    public Guid? CountryId { get; set; }
    public Guid? CityId { get; set; }
    public string? CountryName { get; set; }
    public string? CityName { get; set; }
    public string? PhotoUrl { get; set; }
    public string? RegionCode { get; set; }
    public string? FCMToken { get; set; }
    public string? Language { get; set; }
    /// <summary>
    /// The UserId foreign key is configured in LCDbContext, and AttachmentModel has no navigation
    /// back to the user.
    /// </summary>
    public List<AttachmentModel> Attachments { get; set; } = [];
}

public class NormalUserModel : UserModel
{
    public string? NiceName { get; set; }
    public string? PassportUrl { get; set; }
    public DateTime? BirthDate { get; set; }
}

public class CompanyModel : UserModel
{
    public string CompanyName { get; set; }
    public string? Address { get; set; }
    public string? CompanyWebsiteLink { get; set; }
    public string? RegistrationNo { get; set; }
    public DateTime? RegistrationDate { get; set; }
    public string? DirectorName { get; set; }
    public string? DirectorEmail { get; set; }
    public string? DirectorNationality { get; set; }
    public int EmployeesCount { get; set; }
    public int PartnersCount { get; set; }
    public List<PartnerModel> Partners { get; set; } = [];
    public List<CompanyAttachmentModel> CompanyAttachments { get; set; } = [];
    public List<DirectorAttachmentModel> DirectorAttachments { get; set; } = [];
}

/// <summary>
/// Abstract: only the four concrete file types below become entities.
/// </summary>
public abstract class FileModel : BaseModel
{
    public string FileUrl { get; set; }
}

public class AttachmentModel : FileModel
{
    public Guid UserId { get; set; }
}

public class CompanyAttachmentModel : FileModel
{
    public Guid CompanyId { get; set; }
}

/// <summary>
/// Same shape as CompanyAttachmentModel but a separate entity type, so director files and company
/// files stay in different sets while both are keyed by CompanyId.
/// </summary>
public class DirectorAttachmentModel : FileModel
{
    public Guid CompanyId { get; set; }
}

public class PartnerModel : BaseModel
{
    public string Name { get; set; }
    public Guid CompanyId { get; set; }
    /// <summary>
    /// Linked through PartnerId, which is configured in LCDbContext.
    /// </summary>
    public List<PartnerAttachmentModel> PartnersAttachments { get; set; } = [];
}

public class PartnerAttachmentModel : FileModel
{
    public Guid PartnerId { get; set; }
}

// One row per session (login or refresh); the session ends with IsValid = false.
public class TokenModel : BaseModel
{
    public Guid UserId { get; set; }
    public string Token { get; set; }
    public DateTime ExpireDate { get; set; }
    public string RefreshToken { get; set; }
}
