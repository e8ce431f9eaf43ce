using ObroVo_Database.Models.Base;
using ObroVo_SharedKernal.Enum;

namespace ObroVo_Database.Models.Notification;

/// <summary>
/// One notification: a customer's when RecipientId is set, else one for staff.
/// </summary>
public class NotificationModel : BaseModel
{
    public NotificationType NotificationType { get; set; }
    public Guid ObjectId { get; set; }
    public string? ObjectCode { get; set; }
    public Guid? SenderId { get; set; }
    public Guid? RecipientId { get; set; }
    public bool IsRead { get; set; }
}
