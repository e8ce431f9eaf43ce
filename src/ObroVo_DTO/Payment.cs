/*
 * BankTransactionFormDto is a submitted payment with an optional image file. BankTransactionDto is
 * the stored record with its Code, status and user.
 */
using Microsoft.AspNetCore.Http;
using ObroVo_DTO.Users;
using ObroVo_SharedKernal.Enum;

namespace ObroVo_DTO.Payment;

public class BankTransactionFormDto
{
    public double Value { get; set; }
    public string BankName { get; set; }
    public DateTime PaymentDate { get; set; }
    public string TransactionNumber { get; set; }
    public IFormFile? ImageFile { get; set; }
}

public class BankTransactionDto
{
    public Guid Id { get; set; }
    public string Code { get; set; }
    public double Value { get; set; }
    public string? Message { get; set; }
    public string? BankName { get; set; }
    public string? ImageUrl { get; set; }
    public DateTime PaymentDate { get; set; }
    /// <summary>
    /// ResponseDate and Message are nullable, unlike PaymentDate.
    /// </summary>
    public DateTime? ResponseDate { get; set; }
    public string TransactionNumber { get; set; }
    public BankTransactionStatus BankTransactionStatus { get; set; }
    public UserDto User { get; set; }
}
