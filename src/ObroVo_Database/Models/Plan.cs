/*
 * A plan groups products at per-plan prices and discounts, and groups a set of users. Each
 * grouping goes through a join entity with both ids and navigations, and PlanModel holds both
 * collections.
 */
using ObroVo_Database.Models.Auth;
using ObroVo_Database.Models.Base;
using ObroVo_Database.Models.Product;

namespace ObroVo_Database.Models.Plan;

public class PlanModel : BaseModel
{
    public string Name { get; set; }
    public string Code { get; set; }
    public int IncrementNumber { get; set; }
    public List<PlanProductModel> PlanProducts { get; set; } = [];
    public List<PlanUserModel> Users { get; set; } = [];
}

public class PlanProductModel : BaseModel
{
    public Guid PlanId { get; set; }
    public PlanModel Plan { get; set; }
    public Guid ProductId { get; set; }
    public ProductModel Product { get; set; }
    /// <summary>
    /// Price within this plan, separate from ProductModel.Price. Discount is stored beside it.
    /// </summary>
    public double Price { get; set; }
    public double Discount { get; set; }
}

public class PlanUserModel : BaseModel
{
    public Guid PlanId { get; set; }
    public PlanModel Plan { get; set; }
    public Guid UserId { get; set; }
    public UserModel User { get; set; }
}
