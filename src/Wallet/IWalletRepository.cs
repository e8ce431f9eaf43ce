/*
 * Declares wallet operations: adding balance to a user, and paged history for all users, for one
 * user or for the current user.
 */
using ObroVo_DTO.CommonDto;
using ObroVo_DTO.Wallet;

namespace PelmeLio.Wallet;

public interface IWalletRepository
{
    /// <summary>
    /// transactionNumber and paymentDate default to null, so a balance can be added with only a
    /// user id and a value.
    /// </summary>
    Task AddBalance(Guid UserId,double Value, string? transactionNumber = null, DateTime? paymentDate = null);
    /// <summary>
    /// Paging defaults to 20 items, starting at page 0.
    /// </summary>
    Task<CommonResponseDto<IEnumerable<WalletDto>>> GetAllWalletHistories(int pageSize = 20, int pageNum = 0);
    Task<CommonResponseDto<IEnumerable<WalletDto>>> GetAllWalletHistoriesByUser(Guid UserId,int pageSize = 20, int pageNum = 0);
    Task<CommonResponseDto<IEnumerable<WalletDto>>> GetAllWalletHistoriesByCurrentUser(int pageSize = 20, int pageNum = 0);
}
