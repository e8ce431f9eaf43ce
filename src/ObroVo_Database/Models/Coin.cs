/*
 * Records one balance movement for a user, optionally tied to an order. It holds a source and a
 * destination amount, the receiving admin if any and an optional reason.
 */
using ObroVo_Database.Models.Base;

namespace ObroVo_Database.Models.Coin;

public class TransactionModel : BaseModel
{
    public Guid UserId { get; set; }
    public Guid? OrderId { get; set; }
    /// <summary>
    /// Stored as a plain int, not as the TransactionType enum.
    /// </summary>
    public int TransactionType { get; set; }
    public double SourceAmount { get; set; }
    public double DestinationAmount { get; set; }
    public Guid? ReceiverAdminId { get; set; }
    public string? ReceiverAdminName { get; set; }
    public string? Reason { get; set; }
}
