/*
 * Staff account kept apart from the Identity users, with its own email, password hash, active and
 * admin flags. Roles are attached through EmployeeRoleModel rows.
 */
using ObroVo_Database.Models.Base;
using ObroVo_Database.Models.Permission;

namespace ObroVo_Database.Models.Employee;

public class EmployeeModel : BaseModel
{
    public string Code { get; set; }
    public int IncrementNumber { get; set; }
    public string Email { get; set; }
    public string HashPassword { get; set; }
    public string FirstName { get; set; }
    public string? MiddleName { get; set; }
    public string LastName { get; set; }
    /// <summary>
    /// Expression-bodied, so EF maps no column for it and it cannot be used in a translated query
    /// filter. MiddleName is not included.
    /// </summary>
    public string FullName => $"{FirstName} {LastName}";
    public string? PhoneNumber { get; set; }
    public bool IsActive { get; set; }
    public bool IsAdmin { get; set; }
    public string? FCMToken { get; set; }
    public string? Language { get; set; }
    public List<EmployeeRoleModel> EmployeeRoles { get; set; } = [];
}
