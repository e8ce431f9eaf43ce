/*
 * The message handed to IMailService: recipients, empty by default, plus subject and body.
 */
namespace ObroVo_DTO.Mail;

public class MailRequest
{
    public List<string> ToEmails { get; set; } = [];
    public string Subject { get; set; }
    public string Body { get; set; }
}
