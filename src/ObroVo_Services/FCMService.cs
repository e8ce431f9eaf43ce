using FirebaseAdmin;
using FirebaseAdmin.Messaging;
using Microsoft.Extensions.Configuration;

namespace ObroVo_Services;

public interface IFCMService
{
    Task SendNotificationAsync(List<string> tokens, string title, string body);
}

/// <summary>
/// Pushes a notification to device tokens through FirebaseAdmin's messaging API. The app is made
/// once per outbox (setting Firebase:Outbox, the stand-in's delivery file).
/// </summary>
public class FCMService(IConfiguration configuration) : IFCMService
{
    public async Task SendNotificationAsync(List<string> tokens, string title, string body)
    {
        if (tokens.Count == 0)
        {
            return;
        }
        var appName = configuration["Firebase:Outbox"] ?? "default";
        var app = FirebaseApp.GetInstance(appName)
            ?? FirebaseApp.Create(new AppOptions { Outbox = configuration["Firebase:Outbox"] }, appName);
        await FirebaseMessaging.GetMessaging(app).SendEachForMulticastAsync(new MulticastMessage
        {
            Tokens = tokens,
            Notification = new Notification { Title = title, Body = body }
        });
    }
}
