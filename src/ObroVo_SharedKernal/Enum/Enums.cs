/*
 * Shared enums for account state, user kind, statuses, sort keys and notification kinds. None sets
 * explicit numbers, so each member's value is its position from zero. Reordering or inserting
 * members changes what stored or transmitted integers mean.
 */
namespace ObroVo_SharedKernal.Enum;

public enum AccountStatus { Inactive, Active, Rejected, DeActivated }

public enum UserType { Employee, SuperAdmin, Admin, NormalUser, Company }

/// <summary>
/// Pending is 0, Accepted 1, Rejected 2 and Directed 3.
/// </summary>
public enum BankTransactionStatus { Pending, Accepted, Rejected, Directed }

public enum BankTransactionSort { Code, BankName, Date, Value, TransactionNumber, BankTransactionStatus }

public enum OrderStatus { WaitingPay, CONFIRM, REJECT, Cancel, Delete }

public enum OrderSort { Code, Date, TotalPrice, Status, UserName }

public enum OrderLogSort { }

public enum ProductSort { Name, Code, CategoryName, Category, Order, Price, OriginalPrice, PlanPrice, Stock }

public enum PlanSort { Name, Code }

public enum NormalUserSort { Code, FirstName, LastName, CreationDate, UserCode, UserName }

public enum CompanySort { Code, CompanyName, OwnerName, CreationDate }

public enum EmployeeSort { Name, Code, PhoneNumber, IsActive }

public enum KeyCode { }

public enum FileKind { Image }

public enum NotificationType { MakeAnOrder, RechargeBalance, ApproveBankTransaction, RejectBankTransaction, ConfirmOrder, RejectOrder }

public enum OrderType { Sold }

public enum AdminProductType { YourFailed }

public enum TransactionType { Payment, Purchase, Refund }
