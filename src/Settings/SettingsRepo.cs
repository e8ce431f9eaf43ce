using LankeyCard_Database.SQLConnection;
using LankeyCard_DTO.CommonDto;
using LankeyCard_DTO.Settings;
using PelmeLio.Order;
using Microsoft.EntityFrameworkCore;

namespace PelmeLio.Settings;

/// <summary>
/// Builds the admin dashboard figures. Every count leaves out records whose IsValid is false.
/// </summary>
public class SettingsRepo : ISettingsRepo
{
    private readonly IOrderRepository orderRepository;
    private readonly LCDbContext context;

    public SettingsRepo(LCDbContext context, IOrderRepository orderRepository)
    {
        this.context = context;
        this.orderRepository = orderRepository;
    }
    /// <summary>
    /// Each figure is its own query, awaited in turn, so they do not form one snapshot and may
    /// disagree slightly if records change in between. Keep the awaits sequential, because EF Core
    /// does not allow concurrent operations on one DbContext.
    /// </summary>
    public async Task<CommonResponseDto<StatisticsDto>> GetStatisticsAsync()
    {
        // Accounts are split on Requested: the approved counts exclude it and the waiting counts
        // take only it, so each pair sums to all valid accounts. The purchase year is taken in
        // UTC, so near New Year it can differ from local time.
        var statistics = new StatisticsDto
        {
            OrdersCount = await context.Order.CountAsync(u => u.IsValid),
            AcceptedBankTransactionsCount = await context.BankTransaction.CountAsync(x => x.IsValid && x.BankTransactionStatus == LankeyCard_Database.Models.Wallet.BankTransactionModel.BankTransactionStatusEnum.Accepted),
            PendingBankTransactionsCount = await context.BankTransaction.CountAsync(x => x.IsValid && x.BankTransactionStatus == LankeyCard_Database.Models.Wallet.BankTransactionModel.BankTransactionStatusEnum.Pending),
            RejectedBankTransactionsCount = await context.BankTransaction.CountAsync(x => x.IsValid && x.BankTransactionStatus == LankeyCard_Database.Models.Wallet.BankTransactionModel.BankTransactionStatusEnum.Reject),
            DirectedBankTransactionsCount = await context.BankTransaction.CountAsync(x => x.IsValid && x.BankTransactionStatus == LankeyCard_Database.Models.Wallet.BankTransactionModel.BankTransactionStatusEnum.Directed),
            CategoriesCount = await context.Category.CountAsync(u => u.IsValid),
            CompaniesCount = await context.Company.CountAsync(u => u.IsValid && u.AccountStatus != LankeyCard_Database.Models.Auth.CompanyModel.CompanyEnum.Requested),
            NormalUsersCount = await context.NormalUser.CountAsync(u => u.IsValid && u.AccountStatus != LankeyCard_Database.Models.Auth.NormalUserModel.NormalUserEnum.Requested),
            PlansCount = await context.Plan.CountAsync(p => p.IsValid),
            ProductsCount = await context.Product.CountAsync(p => p.IsValid),
            CompaniesWaitingBoardCount = await context.Company.CountAsync(u => u.IsValid && u.AccountStatus == LankeyCard_Database.Models.Auth.CompanyModel.CompanyEnum.Requested),
            NormalWaitingBoardCount = await context.NormalUser.CountAsync(u => u.IsValid && u.AccountStatus == LankeyCard_Database.Models.Auth.NormalUserModel.NormalUserEnum.Requested),
            EmployeesCount = await context.Employee.CountAsync(e => e.IsValid),
            TotalYearPurchased = await orderRepository.GetAllPurchasedAsync(DateTime.UtcNow.Year),
        };
        return new CommonResponseDto<StatisticsDto>(statistics);
    }
}
