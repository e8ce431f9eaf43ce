/*
 * Declares notification operations: storing an FCM token and a language separately for employees
 * and users, paged listing, unread counts for each audience, marking one or all as read, and
 * sending.
 */
using ObroVo_DTO.CommonDto;
using ObroVo_DTO.Notification;

namespace PelmeLio.Notification;

public interface INotificationRepo
{
    Task ChangeEmployeeFcmTokenAsync(string fcmToken);
    Task ChangeEmployeeLanguageAsync(string language);
    Task ChangeUserFcmTokenAsync(string fcmToken);
    Task ChangeUserLanguageAsync(string language);
    Task<CommonResponseDto<List<NotificationDto>>> GetAllAsync(int pageSize, int pageNum);
    Task<int> GetUnReadCountForEmployeeAsync();
    Task<int> GetUnReadCountForUserAsync();
    Task ReadAllAsync();
    Task ReadOneAsync(Guid id);
    Task SendAsync(SendNotificationDto sendNotificationDto);
}
