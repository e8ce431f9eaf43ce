using System.Globalization;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using ObroVo_Database.Models.Employee;
using ObroVo_Database.Models.Notification;
using ObroVo_Database.SQLConnection;
using ObroVo_DTO.CommonDto;
using ObroVo_DTO.Notification;
using ObroVo_Services;
using ObroVo_SharedKernal.Enum;
using ObroVo_SharedKernal.Exceptions;
using ObroVo_SharedKernal.Resource;
using PelmeLio.Authentication;

namespace PelmeLio.Notification;

/// <summary>
/// Stores notifications, pushes them through FCM in each recipient's language, and keeps their read
/// state.
/// </summary>
public class NotificationRepo : INotificationRepo
{
    private readonly LCDbContext context;
    private readonly IFCMService fcmService;
    private readonly IHttpContextAccessor httpContextAccessor;
    private readonly IAuthenticationRepository authenticationRepository;
    private readonly IStringLocalizer<SharedResource> sharedLocalizer;

    public NotificationRepo(LCDbContext context, IFCMService fcmService, IHttpContextAccessor httpContextAccessor,
        IAuthenticationRepository authenticationRepository, IStringLocalizer<SharedResource> sharedLocalizer)
    {
        this.context = context;
        this.fcmService = fcmService;
        this.httpContextAccessor = httpContextAccessor;
        this.authenticationRepository = authenticationRepository;
        this.sharedLocalizer = sharedLocalizer;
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
        // The notification is saved before any push, so it is stored even if sending fails.
        await context.SaveChangesAsync();

        // A recipient without an FCM token still has the stored notification but gets no push.
        var recipients = sendNotificationDto.RecipientId.HasValue
            ? await context.Users.Where(u => u.Id == sendNotificationDto.RecipientId && u.FCMToken != null)
                .Select(u => new { Token = u.FCMToken!, u.Language }).ToListAsync()
            : await context.Employee.Where(e => e.IsValid && e.IsActive && e.FCMToken != null)
                .Select(e => new { Token = e.FCMToken!, e.Language }).ToListAsync();

        // One push per language, so each recipient reads the title and body in their own.
        foreach (var group in recipients.GroupBy(r => r.Language))
        {
            // A null language key leaves the current culture in place.
            var (title, body) = Message(sendNotificationDto.NotificationType, sendNotificationDto.ObjectCode, group.Key);
            await fcmService.SendNotificationAsync(group.Select(r => r.Token).ToList(), title, body);
        }
    }

    /// <summary>
    /// The push text through the shared localizer under the recipient's culture; with no resource
    /// for that culture (or no language set) the English text stands.
    /// </summary>
    private (string title, string body) Message(NotificationType notificationType, string? code, string? language)
    {
        // An unknown culture name throws inside new CultureInfo, before the culture has changed.
        // The finally block restores the culture, so the rest of the request does not run under
        // the recipient's culture.
        var previousCulture = CultureInfo.CurrentUICulture;
        if (!string.IsNullOrEmpty(language))
        {
            CultureInfo.CurrentUICulture = new CultureInfo(language);
        }
        try
        {
            // The keys are the English text, which the localizer returns, formatted, when it has
            // no entry. Other types fall back to the enum name and the code.
            return notificationType switch
            {
                NotificationType.MakeAnOrder => (sharedLocalizer["New order"], sharedLocalizer["Order {0} was placed.", code]),
                NotificationType.RechargeBalance => (sharedLocalizer["New bank transfer"], sharedLocalizer["Bank transfer {0} waits for an answer.", code]),
                NotificationType.ApproveBankTransaction => (sharedLocalizer["Bank transfer accepted"], sharedLocalizer["Your bank transfer {0} was accepted.", code]),
                NotificationType.RejectBankTransaction => (sharedLocalizer["Bank transfer rejected"], sharedLocalizer["Your bank transfer {0} was rejected.", code]),
                NotificationType.ConfirmOrder => (sharedLocalizer["Order confirmed"], sharedLocalizer["Your order {0} was confirmed.", code]),
                NotificationType.RejectOrder => (sharedLocalizer["Order rejected"], sharedLocalizer["Your order {0} was rejected.", code]),
                _ => (notificationType.ToString(), code ?? string.Empty),
            };
        }
        finally
        {
            CultureInfo.CurrentUICulture = previousCulture;
        }
    }

    /// <summary>
    /// Needs a request whose NameIdentifier claim holds a Guid. Otherwise this throws.
    /// </summary>
    private Guid CallerId => Guid.Parse(httpContextAccessor.HttpContext!.User.FindFirstValue(ClaimTypes.NameIdentifier)!);

    /// <summary>
    /// The caller's notifications: staff (role Employee or SuperAdmin) share those with no
    /// recipient, a customer has those addressed to them.
    /// </summary>
    private IQueryable<NotificationModel> CallerNotifications()
    {
        var role = httpContextAccessor.HttpContext!.User.FindFirstValue(ClaimTypes.Role);
        // These strings match the UserType names that StartSessionAsync writes into the Role
        // claim.
        if (role == "Employee" || role == "SuperAdmin")
        {
            return context.Notification.Where(n => n.IsValid && n.RecipientId == null);
        }
        var userId = CallerId;
        return context.Notification.Where(n => n.IsValid && n.RecipientId == userId);
    }

    public async Task<CommonResponseDto<List<NotificationDto>>> GetAllAsync(int pageSize, int pageNum)
    {
        // pageNum starts at zero, newest first.
        var notificationsDto = await CallerNotifications().OrderByDescending(n => n.CreateDate)
            .Skip(pageSize * pageNum).Take(pageSize).Select(n => new NotificationDto
            {
                Id = n.Id,
                NotificationType = n.NotificationType,
                ObjectId = n.ObjectId,
                ObjectCode = n.ObjectCode,
                SenderId = n.SenderId,
                IsRead = n.IsRead,
                CreateDate = n.CreateDate
            }).ToListAsync();
        // The count covers all of the caller's notifications, not just this page. With pageSize 20
        // and pageNum 2, rows 41 to 60 are returned.
        var count = await CallerNotifications().CountAsync();
        return new CommonResponseDto<List<NotificationDto>>(notificationsDto, pageSize, pageNum, count);
    }

    /// <summary>
    /// No role is checked here: any caller gets the count of the shared staff notifications.
    /// </summary>
    public async Task<int> GetUnReadCountForEmployeeAsync() =>
        await context.Notification.Where(n => n.IsValid && n.RecipientId == null && !n.IsRead).CountAsync();

    public async Task<int> GetUnReadCountForUserAsync()
    {
        var userId = CallerId;
        return await context.Notification.Where(n => n.IsValid && n.RecipientId == userId && !n.IsRead).CountAsync();
    }

    /// <summary>
    /// Filtered through CallerNotifications, so another recipient's id changes nothing. The update
    /// needs no SaveChangesAsync.
    /// </summary>
    public async Task ReadOneAsync(Guid id) =>
        await CallerNotifications().Where(n => n.Id == id && !n.IsRead)
            .ExecuteUpdateAsync(n => n.SetProperty(s => s.IsRead, true).SetProperty(s => s.DateUpdated, DateTime.UtcNow));

    public async Task ReadAllAsync() =>
        await CallerNotifications().Where(n => !n.IsRead)
            .ExecuteUpdateAsync(n => n.SetProperty(s => s.IsRead, true).SetProperty(s => s.DateUpdated, DateTime.UtcNow));

    public async Task ChangeEmployeeFcmTokenAsync(string fcmToken)
    {
        var employee = await CallerEmployeeAsync();
        employee.FCMToken = fcmToken;
        await context.SaveChangesAsync();
    }

    public async Task ChangeEmployeeLanguageAsync(string language)
    {
        var employee = await CallerEmployeeAsync();
        employee.Language = language;
        await context.SaveChangesAsync();
    }

    public async Task ChangeUserFcmTokenAsync(string fcmToken)
    {
        // GetCurrentUser's entity is tracked by this same scoped LCDbContext, so the
        // SaveChangesAsync here saves it.
        var user = await authenticationRepository.GetCurrentUser();
        user.FCMToken = fcmToken;
        await context.SaveChangesAsync();
    }

    public async Task ChangeUserLanguageAsync(string language)
    {
        var user = await authenticationRepository.GetCurrentUser();
        user.Language = language;
        await context.SaveChangesAsync();
    }

    private async Task<EmployeeModel> CallerEmployeeAsync()
    {
        var employeeId = CallerId;
        return await context.Employee.Where(e => e.IsValid && e.Id == employeeId).FirstOrDefaultAsync()
            ?? throw new NotFoundException(sharedLocalizer[ErrorMessages.EmployeeNotFound]);
    }
}
