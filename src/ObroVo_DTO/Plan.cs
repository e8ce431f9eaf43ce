/*
 * A plan's form takes an Id, a name and an optional uploaded file. The read shape returns the Id,
 * name and code.
 */
using Microsoft.AspNetCore.Http;

namespace ObroVo_DTO.Plan;

public class PlanFormDto
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public IFormFile? File { get; set; }
}

public class PlanDto
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public string Code { get; set; }
}
