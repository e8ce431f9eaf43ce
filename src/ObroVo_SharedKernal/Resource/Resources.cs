/*
 * Holds empty marker types that name localization groups, and the fixed English error texts.
 */
namespace ObroVo_SharedKernal.Resource;

// Marker types for IStringLocalizer<T>; with no .resx the localizer returns the key, which is the message.
public class SharedResource;

/// <summary>
/// Used only as type arguments, so members added to them play no part in lookup.
/// </summary>
public class CategoryResource;

public class ProductResource;

public class PlanResource;

public class EmployeeResource;

/// <summary>
/// These are const, so each text is compiled into every assembly that uses it. Changing a text
/// requires rebuilding those callers.
/// </summary>
public static class ErrorMessages
{
    public const string FileRequired = "A file is required";
    public const string NoAccess = "You have no access";
    public const string CategoryNotFound = "Category not found";
    /// <summary>
    /// Covers two cases in one message: the category is missing, or it is still linked to a
    /// company.
    /// </summary>
    public const string CategoryCountAssociated = "Category not found or associated with a company";
    public const string ProductNotFound = "Product not found";
    public const string ProductHasItems = "The product still has unsold items";
    public const string ItemCodeRepeated = "An item code is repeated";
    public const string PlanNotFound = "Plan not found";
    public const string PlanUserWarning = "Some users already belong to a plan";
    public const string EmployeeNotFound = "Employee not found";
    public const string EmployeeAlreadyExit = "Employee already exists";
    public const string RoleNotFound = "Role not found";
    public const string RoleRequired = "At least one role is required";
    public const string VerifyRecaptchFailed = "reCAPTCHA verification failed";
    public const string WrongEmailOrPassword = "Wrong email or password";
    public const string UserNotFound = "User not found";
    public const string AccountNotActive = "The account is not active";
    public const string OnlyRejectedCanResubmit = "Only a rejected account can be submitted again";
    public const string SessionEnded = "The session has ended";
    public const string ThisPlanIsNoLongerExsist = "This plan no longer exists";
    public const string NoEnoughMoney = "Not enough balance";
    public const string OrderNotFound = "Order not found";
    public const string OrderAlreadyAnswered = "This order was already answered";
    public const string NoEnoughStock = "Not enough stock";
    public const string WrongOrderPassword = "Wrong order password";
}
