/*
 * Holds the dashboard counters in one object. It counts orders, categories, plans, products and
 * employees, and splits bank transactions by each of the four BankTransactionStatus values. It
 * also splits users and waiting-board entries between normal users and companies, and adds a
 * purchased total for the year.
 */
namespace ObroVo_DTO.Settings;

public class StatisticsDto
{
    public int OrdersCount { get; set; }
    public int AcceptedBankTransactionsCount { get; set; }
    public int PendingBankTransactionsCount { get; set; }
    public int RejectedBankTransactionsCount { get; set; }
    public int DirectedBankTransactionsCount { get; set; }
    public int CategoriesCount { get; set; }
    public int CompaniesCount { get; set; }
    public int NormalUsersCount { get; set; }
    public int PlansCount { get; set; }
    public int ProductsCount { get; set; }
    public int CompaniesWaitingBoardCount { get; set; }
    public int NormalWaitingBoardCount { get; set; }
    public int EmployeesCount { get; set; }
    public int TotalYearPurchased { get; set; }
}
