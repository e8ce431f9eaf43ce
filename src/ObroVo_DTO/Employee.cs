/*
 * Employee shapes: EmployeeFormDto sends roles as a list of ids, empty by default, while
 * EmployeeDto returns them as RoleDto objects along with the code and user type.
 */
using ObroVo_DTO.Permission;
using ObroVo_SharedKernal.Enum;

namespace ObroVo_DTO.Employee;

public class EmployeeFormDto
{
    public Guid Id { get; set; }
    public string Email { get; set; }
    public string Password { get; set; }
    public string FirstName { get; set; }
    public string? MiddleName { get; set; }
    public string LastName { get; set; }
    public string? PhoneNumber { get; set; }
    public bool IsActive { get; set; }
    public List<Guid> RoleIds { get; set; } = [];
}

public class EmployeeDto
{
    public Guid Id { get; set; }
    public string Code { get; set; }
    public string Email { get; set; }
    public string FirstName { get; set; }
    public string? MiddleName { get; set; }
    public string LastName { get; set; }
    public string? PhoneNumber { get; set; }
    public bool IsActive { get; set; }
    public UserType UserType { get; set; }
    public List<RoleDto> Roles { get; set; } = [];
    /// <summary>
    /// Nullable, so an employee can be returned without a token.
    /// </summary>
    public TokenDto? Token { get; set; }
}

public class TokenDto
{
    public string Token { get; set; }
    public DateTime ExpireDate { get; set; }
}
