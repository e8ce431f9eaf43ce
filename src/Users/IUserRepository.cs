/*
 * Declares account administration for companies and normal users: waiting-board and full listings,
 * a combined user listing, lookups by id and for the current user, status changes, and Excel
 * exports. The full listings and the exports share the search, account-status and date filters.
 */
using ObroVo_DTO.CommonDto;
using ObroVo_DTO.Users;
using ObroVo_SharedKernal.Enum;
using Microsoft.AspNetCore.Http;

namespace PelmeLio.Users;

public interface IUserRepository
{
    #region Company

    /// <summary>
    /// Waiting-board listings take no account-status list, unlike GetAllCompanies and
    /// GetAllNormalUsers.
    /// </summary>
    Task<CommonResponseDto<IEnumerable<CompanyDto>>> GetCompanyWaitingBoard(int pageSize, int pageNum,
        string? search, CompanySort? companySort, bool? isAsc, DateTime? from, DateTime? to);
    /// <summary>
    /// accountStatuses is a list, so several statuses can be passed in one call.
    /// </summary>
    Task<CommonResponseDto<IEnumerable<CompanyDto>>> GetAllCompanies(int pageSize, int pageNum, 
        string? search, CompanySort? companySort, bool? isAsc, 
        List<AccountStatus> accountStatuses, DateTime? from, DateTime? to);
    #endregion


    #region NormalUser

    Task<CommonResponseDto<IEnumerable<NormalUserDto>>> GetNormalUserWaitingBoard(int pageSize, int pageNum,
        string? search, NormalUserSort? normalUserSort, bool? isAsc, DateTime? from, DateTime? to);

    Task<CommonResponseDto<IEnumerable<NormalUserDto>>> GetAllNormalUsers(int pageSize, int pageNum,
        string? search,
        NormalUserSort? normalUserSort, bool? isAsc, List<AccountStatus> accountStatuses, DateTime? from, DateTime? to);
    /// <summary>
    /// Returns the shared UserDto and takes only search and paging.
    /// </summary>
    Task<CommonResponseDto<IEnumerable<UserDto>>> GetAllUsers(string? search,
        int pageSize, int pageNum);

    #endregion

    /// <summary>
    /// The lookups have nullable result types, so callers must handle null.
    /// </summary>
    Task<CompanyInfoDto?> GetCompany(Guid Id);
    Task<NormalUserInfoDto?> GetNormalUser(Guid Id);
    Task<NormalUserInfoDto?> GetCureentNormalUser();
    Task<CompanyInfoDto?> GetCurrentCompany();
    /// <summary>
    /// ActiveUser and DeActiveUserAsync take only an id, while RejectUser also takes a message.
    /// </summary>
    Task ActiveUser(Guid Id);
    Task RejectUser(Guid Id, string Message);
    Task DeActiveUserAsync(Guid id);

    /// <summary>
    ///  ExportNormalUsersToExcelAsync lets you to export NormalUsers to Excel file
    /// </summary> 
    /// <param name="search"></param>
    /// <param name="accountStatuses"></param>
    /// <param name="from">Optional</param>
    /// <param name="to">Optional</param>
    /// <returns>(IFormFile file, MemoryStream stream)</returns>
    Task<(IFormFile file, MemoryStream stream)> ExportNormalUsersToExcelAsync(string? search,
        List<AccountStatus> accountStatuses, DateTime? from, DateTime? to);

    /// <summary>
    ///  ExportCompaniesToExcelAsync lets you to export Companies to Excel file
    /// </summary> 
    /// <returns>(IFormFile file, MemoryStream stream)</returns>
    Task<(IFormFile file, MemoryStream stream)> ExportCompaniesToExcelAsync(string? search,
        List<AccountStatus> accountStatuses, DateTime? from, DateTime? to);

}
