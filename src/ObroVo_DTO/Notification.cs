/*
 * SendNotificationDto is the input, where sender and recipient may be null. NotificationDto is the
 * result, with its read flag and creation time. Both name the concerned object by ObjectId and
 * ObjectCode.
 */
using ObroVo_SharedKernal.Enum;

namespace ObroVo_DTO.Notification;

public class SendNotificationDto
{
    public Guid? SenderId { get; set; }
    public Guid? RecipientId { get; set; }
    public Guid ObjectId { get; set; }
    public string ObjectCode { get; set; }
    public NotificationType NotificationType { get; set; }
}

public class NotificationDto
{
    public Guid Id { get; set; }
    public NotificationType NotificationType { get; set; }
    public Guid ObjectId { get; set; }
    public string? ObjectCode { get; set; }
    public Guid? SenderId { get; set; }
    public bool IsRead { get; set; }
    public DateTime CreateDate { get; set; }
}
