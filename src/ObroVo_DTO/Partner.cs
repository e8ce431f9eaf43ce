/*
 * A partner's id, name and attachment URLs, the list empty by default.
 */
namespace ObroVo_DTO.Partner;

public class PartnerDto
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public List<string> PartnersAttachmentsUrls { get; set; } = [];
}
