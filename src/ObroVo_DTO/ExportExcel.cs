/*
 * One exported product item: its code, expiry, and optional serial number and order code.
 */
namespace ObroVo_DTO.ExportExcel;

public class ProductItemExcel
{
    public string Code { get; set; }
    public string? SerialNumber { get; set; }
    public DateTime ExpireDate { get; set; }
    public string? OrderCode { get; set; }
}
