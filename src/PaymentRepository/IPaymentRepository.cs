/*
 * Declares bank-transaction handling: submitting a transaction, filtered paged listing, accepting,
 * rejecting with a message, editing, removal with a message, and Excel export.
 */
using ObroVo_DTO.CommonDto;
using ObroVo_DTO.Payment;
using ObroVo_SharedKernal.Enum;
using Microsoft.AspNetCore.Http;

namespace PelmeLio.PaymentRepository;

public interface IPaymentRepository
{
    Task AddBankTransaction(BankTransactionFormDto formDto);
    /// <summary>
    /// bankTransactionStatus is a list, so several statuses can be passed at once; userId and the
    /// other filters are nullable.
    /// </summary>
    Task<CommonResponseDto<IEnumerable<BankTransactionDto>>> GetAllBankTransactionAsync(Guid? userId,
        int pageSize, int pageNum, List<BankTransactionStatus> bankTransactionStatus,
        BankTransactionSort? bankTransactionSort, bool? isAsc, string? search, double? value, DateTime? from, DateTime? to);
    Task RejectBankTransaction(Guid Id, string Message);
    Task AcceptBankTransaction(Guid Id);
    /// <summary>
    /// The update takes every editable field as its own argument, including the status and a
    /// reason, rather than a form object.
    /// </summary>
    Task UpdateAsync(Guid id, string transactionNumber, DateTime paymentDay, double value, 
        BankTransactionStatus bankTransactionStatus, string reason);
    Task RemoveAsync(Guid id, string message);
    Task<(IFormFile file, MemoryStream stream)> ExportWalletToExcelAsync(Guid? userId,
        List<BankTransactionStatus> bankTransactionStatus, string? search, double? value, DateTime? from, DateTime? to);

}
