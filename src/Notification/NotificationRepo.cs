using Microsoft.EntityFrameworkCore;
using ObroVo_Database.Models.Notification;
using ObroVo_Database.SQLConnection;
using ObroVo_DTO.CommonDto;
using ObroVo_DTO.Notification;
using ObroVo_Services;
using ObroVo_SharedKernal.Enum;

namespace PelmeLio.Notification;

public class NotificationRepo : INotificationRepo
{
    private readonly LCDbContext context;
    private readonly IFCMService fcmService;

    public NotificationRepo(LCDbContext context, IFCMService fcmService)
    {
        this.context = context;
        this.fcmService = fcmService;
    }

    /// <summary>
    /// Stores the notification, then pushes it to the device tokens of its recipient: the customer
    /// named by RecipientId, or without one every active employee that has a token.
    /// </summary>
    public async Task SendAsync(SendNotificationDto sendNotificationDto)
    {
        await context.Notification.AddAsync(new NotificationModel
        {
            NotificationType = sendNotificationDto.NotificationType,
            ObjectId = sendNotificationDto.ObjectId,
            ObjectCode = sendNotificationDto.ObjectCode,
            SenderId = sendNotificationDto.SenderId,
            RecipientId = sendNotificationDto.RecipientId,
        });
        await context.SaveChangesAsync();

        var tokens = sendNotificationDto.RecipientId.HasValue
            ? await context.Users.Where(u => u.Id == sendNotificationDto.RecipientId && u.FCMToken != null)
                .Select(u => u.FCMToken!).ToListAsync()
            : await context.Employee.Where(e => e.IsValid && e.IsActive && e.FCMToken != null)
                .Select(e => e.FCMToken!).ToListAsync();

        var (title, body) = Message(sendNotificationDto.NotificationType, sendNotificationDto.ObjectCode);
        await fcmService.SendNotificationAsync(tokens, title, body);
    }

    private static (string title, string body) Message(NotificationType notificationType, string? code) => notificationType switch
    {
        NotificationType.MakeAnOrder => ("New order", $"Order {code} was placed."),
        NotificationType.RechargeBalance => ("New bank transfer", $"Bank transfer {code} waits for an answer."),
        NotificationType.ApproveBankTransaction => ("Bank transfer accepted", $"Your bank transfer {code} was accepted."),
        NotificationType.RejectBankTransaction => ("Bank transfer rejected", $"Your bank transfer {code} was rejected."),
        _ => (notificationType.ToString(), code ?? string.Empty),
    };

    public Task ChangeEmployeeFcmTokenAsync(string fcmToken) => throw new NotImplementedException();
    public Task ChangeEmployeeLanguageAsync(string language) => throw new NotImplementedException();
    public Task ChangeUserFcmTokenAsync(string fcmToken) => throw new NotImplementedException();
    public Task ChangeUserLanguageAsync(string language) => throw new NotImplementedException();
    public Task<CommonResponseDto<List<NotificationDto>>> GetAllAsync(int pageSize, int pageNum) => throw new NotImplementedException();
    public Task<int> GetUnReadCountForEmployeeAsync() => throw new NotImplementedException();
    public Task<int> GetUnReadCountForUserAsync() => throw new NotImplementedException();
    public Task ReadAllAsync() => throw new NotImplementedException();
    public Task ReadOneAsync(Guid id) => throw new NotImplementedException();
}
