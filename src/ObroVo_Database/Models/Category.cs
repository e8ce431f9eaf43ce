/*
 * Categories carry a code, a display order, an active flag and an optional logo. The mapping row
 * links one category to one company through ids only, with no navigations.
 */
using ObroVo_Database.Models.Base;

namespace ObroVo_Database.Models.Category;

public class CategoryModel : BaseModel
{
    public string Name { get; set; }
    public string Code { get; set; }
    public int IncrementNumber { get; set; }
    public bool IsActive { get; set; }
    public int Order { get; set; }
    public string? LogoUrl { get; set; }
}

public class CompanyCategoryMappingModel : BaseModel
{
    public Guid CategoryId { get; set; }
    public Guid CompanyId { get; set; }
}
