/*
 * Builds one statistics snapshot from thirteen count queries on the database context, plus the
 * current year's purchased total from the order repository. Each figure is fetched on its own, and
 * the awaits run one after another, because a single EF Core context does not allow overlapping
 * queries.
 */
using ObroVo_Database.SQLConnection;
using ObroVo_DTO.CommonDto;
using ObroVo_DTO.Settings;
using PelmeLio.Order;
using ObroVo_SharedKernal.Enum;
using Microsoft.EntityFrameworkCore;

namespace PelmeLio.Settings;

public class SettingsRepo : ISettingsRepo
{
    private readonly IOrderRepository orderRepository;
    /// <summary>
    /// Every count query runs through this one context instance.
    /// </summary>
    private readonly LCDbContext context;

    public SettingsRepo(LCDbContext context, IOrderRepository orderRepository)
    {
        this.context = context;
        this.orderRepository = orderRepository;
    }
    /// <summary>
    /// Every count filters on IsValid. The bank transaction figures count only the four statuses
    /// named here. The year passed to the order repository is computed once, when the snapshot is
    /// built.
    /// </summary>
    public async Task<CommonResponseDto<StatisticsDto>> GetStatisticsAsync()
    {
        // Accounts are split on Inactive: the approved counts exclude it and the waiting counts
        // take only it, so each pair sums to all valid accounts. The purchase year is taken in
        // UTC, so near New Year it can differ from local time.
        var statistics = new StatisticsDto
        {
            OrdersCount = await context.Order.CountAsync(u => u.IsValid),
            AcceptedBankTransactionsCount = await context.BankTransaction.CountAsync(x => x.IsValid && x.BankTransactionStatus == BankTransactionStatus.Accepted),
            PendingBankTransactionsCount = await context.BankTransaction.CountAsync(x => x.IsValid && x.BankTransactionStatus == BankTransactionStatus.Pending),
            RejectedBankTransactionsCount = await context.BankTransaction.CountAsync(x => x.IsValid && x.BankTransactionStatus == BankTransactionStatus.Rejected),
            DirectedBankTransactionsCount = await context.BankTransaction.CountAsync(x => x.IsValid && x.BankTransactionStatus == BankTransactionStatus.Directed),
            CategoriesCount = await context.Category.CountAsync(u => u.IsValid),
            CompaniesCount = await context.Company.CountAsync(u => u.IsValid && u.AccountStatus != AccountStatus.Inactive),
            NormalUsersCount = await context.NormalUser.CountAsync(u => u.IsValid && u.AccountStatus != AccountStatus.Inactive),
            PlansCount = await context.Plan.CountAsync(p => p.IsValid),
            ProductsCount = await context.Product.CountAsync(p => p.IsValid),
            CompaniesWaitingBoardCount = await context.Company.CountAsync(u => u.IsValid && u.AccountStatus == AccountStatus.Inactive),
            NormalWaitingBoardCount = await context.NormalUser.CountAsync(u => u.IsValid && u.AccountStatus == AccountStatus.Inactive),
            EmployeesCount = await context.Employee.CountAsync(e => e.IsValid),
            TotalYearPurchased = await orderRepository.GetAllPurchasedAsync(DateTime.UtcNow.Year),
        };
        // The code has no try/catch, so a failing query throws to the caller rather than returning
        // a response.
        return new CommonResponseDto<StatisticsDto>(statistics);
    }
}
