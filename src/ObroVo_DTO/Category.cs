/*
 * CategoryDto is read back with its Code and optional LogoUrl. AddCategoryDto carries the new
 * fields and an optional logo upload, and UpdateCategoryDto adds the Id to change.
 */
using Microsoft.AspNetCore.Http;

namespace ObroVo_DTO.Category;

public class CategoryDto
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public string Code { get; set; }
    public int Order { get; set; }
    public string? LogoUrl { get; set; }
    public bool IsActive { get; set; }
}

public class AddCategoryDto
{
    public string Name { get; set; }
    public bool IsActive { get; set; }
    public int Order { get; set; }
    public IFormFile? LogoFile { get; set; }
}

public class UpdateCategoryDto : AddCategoryDto
{
    public Guid Id { get; set; }
}
