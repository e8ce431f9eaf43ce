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

public class NotificationDto;
