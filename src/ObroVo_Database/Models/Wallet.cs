/*
 * A bank transfer submission holds its code, bank details, receipt image, message and status. The
 * history row records a value against a user, and both types navigate to the UserModel.
 */
using ObroVo_Database.Models.Auth;
using ObroVo_Database.Models.Base;
using ObroVo_SharedKernal.Enum;

namespace ObroVo_Database.Models.Wallet;

public class BankTransactionModel : BaseModel
{
    public Guid UserId { get; set; }
    public UserModel User { get; set; }
    public double Value { get; set; }
    public string Code { get; set; }
    public int IncrementNumber { get; set; }
    public string? BankName { get; set; }
    public DateTime PaymentDate { get; set; }
    public string TransactionNumber { get; set; }
    public string? ImageUrl { get; set; }
    public string? Message { get; set; }
    public DateTime? ResponseDate { get; set; }
    /// <summary>
    /// An unset enum defaults to its first member, so a new row is Pending unless assigned
    /// otherwise.
    /// </summary>
    public BankTransactionStatus BankTransactionStatus { get; set; }
}

public class WalletHistory : BaseModel
{
    public Guid UserId { get; set; }
    public UserModel User { get; set; }
    public double Value { get; set; }
}
