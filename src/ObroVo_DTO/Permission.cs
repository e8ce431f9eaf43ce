/*
 * Carries a role's name and its nine area flags between the API and its callers. RoleDto adds only
 * the Id, so reads return the same flags as the form that set them.
 */
namespace ObroVo_DTO.Permission;

public class RoleFormDto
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

public class RoleDto : RoleFormDto
{
    public Guid Id { get; set; }
}
