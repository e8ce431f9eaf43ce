/*
 * Holds app-wide constants: the bank transaction cool-down, the header words of the plan price
 * sheet and the paths of the HTML mail templates.
 */
namespace ObroVo_SharedKernal.Helper;

public static class Constants
{
    /// <summary>
    /// In hours: 24 is one day.
    /// </summary>
    public const int BankTransactionCoolDownInHours = 24;

    // Lower-cased header cells of the plan price sheet; rows starting with one of them are not products.
    public static readonly List<string> ExcelStaticColumnNames = ["id", "code", "name", "price"];

    /// <summary>
    /// Each path starts with a slash, and Path.Combine drops the first argument when the second is
    /// rooted, so joining one to a root path needs concatenation.
    /// </summary>
    public const string MakeOrderTemplatePath = "/Templates/MakeOrder.html";
    public const string ConfirmOrderTemplatePath = "/Templates/ConfirmOrder.html";
    public const string RejectOrderTemplatePath = "/Templates/RejectOrder.html";
    public const string OrderPasswordTemplatePath = "/Templates/OrderPassword.html";
    public const string ActiveAccountTemplatePath = "/Templates/ActiveAccount.html";
    public const string RejectAccountTemplatePath = "/Templates/RejectAccount.html";
    public const string ConfirmEmailTemplatePath = "/Templates/ConfirmEmail.html";
    public const string ResetPasswordTemplatePath = "/Templates/ResetPassword.html";
    public const string AddBalanceDirectlyTemplatePath = "/Templates/AddBalanceDirectly.html";
    public const string ApproveBankTransactionTemplatePath = "/Templates/ApproveBankTransaction.html";
    public const string RejectBankTransactionTemplatePath = "/Templates/RejectBankTransaction.html";
    public const string SorryOfAcceptBankTransactionTemplatePath = "/Templates/SorryOfAcceptBankTransaction.html";
    public const string SorryOfRejectBankTransactionTemplatePath = "/Templates/SorryOfRejectBankTransaction.html";
    public const string SorryToRemoveBankTransactionTemplatePath = "/Templates/SorryToRemoveBankTransaction.html";
}
