/*
 * A role is a set of nine area flags. The join row links one employee to one role and carries both
 * ids and both navigations.
 */
using ObroVo_Database.Models.Base;
using ObroVo_Database.Models.Employee;

namespace ObroVo_Database.Models.Permission;

public class RoleModel : BaseModel
{
    public string Name { get; set; }
    public bool HasLog { get; set; }
    public bool HasUser { get; set; }
    public bool HasPlan { get; set; }
    public bool HasOrder { get; set; }
    public bool HasProduct { get; set; }
    public bool HasEmployee { get; set; }
    public bool HasCategory { get; set; }
    public bool HasWaitingBoard { get; set; }
    public bool HasBankTransaction { get; set; }
}

/// <summary>
/// Employees and roles are joined through an entity of its own, so each link also carries
/// BaseModel's audit fields and its own validity flag.
/// </summary>
public class EmployeeRoleModel : BaseModel
{
    public Guid EmployeeId { get; set; }
    public EmployeeModel Employee { get; set; }
    public Guid RoleId { get; set; }
    public RoleModel Role { get; set; }
}
