using ObroVo_DTO.CommonDto;
using ObroVo_DTO.Notification;

namespace PelmeLio.Notification;

public class NotificationRepo : INotificationRepo
{
    public Task ChangeEmployeeFcmTokenAsync(string fcmToken) => throw new NotImplementedException();
    public Task ChangeEmployeeLanguageAsync(string language) => throw new NotImplementedException();
    public Task ChangeUserFcmTokenAsync(string fcmToken) => throw new NotImplementedException();
    public Task ChangeUserLanguageAsync(string language) => throw new NotImplementedException();
    public Task<CommonResponseDto<List<NotificationDto>>> GetAllAsync(int pageSize, int pageNum) => throw new NotImplementedException();
    public Task<int> GetUnReadCountForEmployeeAsync() => throw new NotImplementedException();
    public Task<int> GetUnReadCountForUserAsync() => throw new NotImplementedException();
    public Task ReadAllAsync() => throw new NotImplementedException();
    public Task ReadOneAsync(Guid id) => throw new NotImplementedException();
    public Task SendAsync(SendNotificationDto sendNotificationDto) => throw new NotImplementedException();
}
