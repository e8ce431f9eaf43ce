using System.Net;
using System.Net.Mail;
using Microsoft.Extensions.Configuration;
using ObroVo_DTO.Mail;

namespace ObroVo_Services.MailService;

public interface IMailService
{
    Task SendEmailAsync(MailRequest mailRequest);
}

/// <summary>
/// Sends HTML mail over SMTP with the MailSettings section (Host, Port, UserName, Password, From,
/// EnableSsl). With MailSettings:PickupDirectory set, each message is written there as an .eml file.
/// </summary>
public class MailService(IConfiguration configuration) : IMailService
{
    public async Task SendEmailAsync(MailRequest mailRequest)
    {
        var settings = configuration.GetSection("MailSettings");
        using var message = new MailMessage
        {
            From = new MailAddress(settings["From"]!),
            Subject = mailRequest.Subject,
            Body = mailRequest.Body,
            IsBodyHtml = true
        };
        mailRequest.ToEmails.ForEach(message.To.Add);

        using var client = new SmtpClient(settings["Host"], settings.GetValue("Port", 25))
        {
            EnableSsl = settings.GetValue("EnableSsl", false),
            Credentials = new NetworkCredential(settings["UserName"], settings["Password"])
        };
        var pickupDirectory = settings["PickupDirectory"];
        if (!string.IsNullOrEmpty(pickupDirectory))
        {
            client.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
            client.PickupDirectoryLocation = Directory.CreateDirectory(pickupDirectory).FullName;
        }
        await client.SendMailAsync(message);
    }
}
