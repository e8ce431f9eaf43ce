/*
 * Handles the bank transfers that users report to top up a wallet balance. A user files a transfer
 * with a screenshot, and staff accept or reject it. Later edits or removals change the linked
 * user's balance. Accept and Reject save through the shared LCDbContext first, then send an email
 * built from a template under the web root and a notification. Listing and Excel export filter the
 * same way: they skip soft-deleted rows (IsValid false) and apply optional user, status, text,
 * amount and date conditions. Acceptance credits the balance through the wallet repository, while
 * UpdateAsync and RemoveAsync change User.Balance on the tracked user entity directly.
 */
using ObroVo_DTO.CommonDto;
using ObroVo_DTO.ExportExcel;
using ObroVo_DTO.Mail;
using ObroVo_DTO.Notification;
using ObroVo_DTO.Payment;
using ObroVo_Database.Models.Wallet;
using PelmeLio.Authentication;
using PelmeLio.Notification;
using PelmeLio.Wallet;
using PelmeLio.Util.FileUtil;
using PelmeLio.Util.KeyCodeUtil;
using ObroVo_Services.MailService;
using ObroVo_SharedKernal.Enum;
using ObroVo_SharedKernal.Exceptions;
using ObroVo_SharedKernal.Helper;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using ObroVo_Database.SQLConnection;
using System.Linq.Expressions;
using System.Security.Claims;

namespace PelmeLio.PaymentRepository
{
    public class PaymentRepository : IPaymentRepository
    {
        /// <summary>
        /// Shared context for the request; every method changes tracked entities and persists them
        /// with SaveChangesAsync.
        /// </summary>
        private readonly LCDbContext context;
        protected readonly IMailService mailService;
        private readonly IWalletRepository walletRepository;
        private readonly INotificationRepo notificationRepo;
        private readonly IKeyCodeRepository keyCodeRepository;
        private readonly IHttpContextAccessor httpContextAccessor;
        /// <summary>
        /// WebRootPath is joined with a template path constant to find each email template file.
        /// </summary>
        protected readonly IWebHostEnvironment hostingEnvironment;
        private readonly IAuthenticationRepository authenticationRepository;

        public PaymentRepository(LCDbContext context, IAuthenticationRepository authenticationRepository,
            IWalletRepository walletRepository, IKeyCodeRepository keyCodeRepository, IWebHostEnvironment hostingEnvironment,
            IMailService mailService, IHttpContextAccessor httpContextAccessor, INotificationRepo notificationRepo)
        {
            this.context = context;
            this.walletRepository = walletRepository;
            this.keyCodeRepository = keyCodeRepository;
            this.authenticationRepository = authenticationRepository;
            this.hostingEnvironment = hostingEnvironment;
            this.mailService = mailService;
            this.httpContextAccessor = httpContextAccessor;
            this.notificationRepo = notificationRepo;
        }

        /// <summary>
        /// Credits the transfer's value to its owner and marks it Accepted. It works only on a
        /// valid Pending row and throws NotFoundException or ValidException otherwise.
        /// </summary>
        public async Task AcceptBankTransaction(Guid Id)
        {
            try
            {
                // Soft-deleted rows count as missing. User is included because the email needs its
                // Email and Balance.
                BankTransactionModel bankTransaction = await context.BankTransaction.Where(e => e.IsValid && e.Id == Id).Include(b => b.User).FirstOrDefaultAsync()
                    ?? throw new NotFoundException("Bank Transaction Not Found");
                // Only a pending transfer is answered here; an answer is changed through UpdateAsync.
                if (bankTransaction.BankTransactionStatus != BankTransactionStatus.Pending)
                    throw new ValidException("Bank Transaction is already answered");

                // The credit is applied before the status changes, so if AddBalance throws, the
                // row stays Pending.
                await this.walletRepository.AddBalance(bankTransaction.UserId, bankTransaction.Value);

                bankTransaction.BankTransactionStatus = BankTransactionStatus.Accepted;
                // Response time is kept in UTC; UpdateAsync measures its cool-down window from
                // this value.
                bankTransaction.ResponseDate = DateTime.UtcNow;
                context.BankTransaction.Update(bankTransaction);
                await context.SaveChangesAsync();


                //send transaction approve email
                try
                {
                    // A failure while reading the template or formatting the mail is caught by
                    // this inner block, so the notification below is still sent.
                    StreamReader streamReader = new StreamReader(this.hostingEnvironment.WebRootPath + Constants.ApproveBankTransactionTemplatePath);
                    string mailtext = await streamReader.ReadToEndAsync();
                    streamReader.Close();

                    // Template placeholders are {0} the transaction code, {1} the amount and {2}
                    // the user's balance as held on the loaded User entity.
                    mailtext = string.Format(mailtext, bankTransaction.Code, bankTransaction.Value, bankTransaction.User.Balance);

                    this.mailService.SendEmailAsync(new MailRequest()
                    {
                        Body = mailtext,
                        Subject = "Approve transaction",
                        ToEmails = [bankTransaction.User.Email],
                    });
                }
                catch (Exception ex){ }
                //send notification
                await notificationRepo.SendAsync(new SendNotificationDto()
                {
                    ObjectId = bankTransaction.Id,
                    ObjectCode = bankTransaction.Code,
                    RecipientId = bankTransaction.UserId,
                    NotificationType = NotificationType.ApproveBankTransaction,
                });
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// Records a new transfer for the current user and notifies about the recharge request.
        /// Throws ValidException for a reused transaction number or a missing screenshot.
        /// </summary>
        public async Task AddBankTransaction(BankTransactionFormDto formDto)
        {
            try
            {
                var user = await authenticationRepository.GetCurrentUser();

                // Duplicate check by TransactionNumber runs across valid rows of all users, not
                // just the caller's.
                var bankTransaction = await context.BankTransaction
                    .Where(e => e.IsValid && e.TransactionNumber == formDto.TransactionNumber)
                    .FirstOrDefaultAsync();
                if (bankTransaction != null)
                    throw new ValidException("Bank Transaction is Already made before");

                if (formDto.ImageFile == null)
                {
                    throw new ValidException("You must upload a screenshot of the successful Bank Transaction to confirm the process ");
                }



                // The next number is one past the highest IncrementNumber among valid rows. With a
                // max of 41 the row gets IncrementNumber 42 and Code "T0042"; with no rows it gets
                // 1 and "T001".
                var maxValue = 0;
                if (await context.BankTransaction.Where(p => p.IsValid).AnyAsync())
                {
                    maxValue = await context.BankTransaction.Where(p => p.IsValid).MaxAsync(p => p.IncrementNumber);
                }

                // The owner is set through the User navigation, so the UserId link comes from the
                // current user entity.
                bankTransaction = new BankTransactionModel
                {
                    User = user,
                    Value = formDto.Value,
                    Code = "T00" + (maxValue + 1),
                    IncrementNumber = maxValue + 1,
                    BankName = formDto.BankName,
                    PaymentDate = formDto.PaymentDate,
                    TransactionNumber = formDto.TransactionNumber,
                    ImageUrl = await FileManagement.SaveFile(formDto.ImageFile, FileKind.Image),
                };

                await context.BankTransaction.AddAsync(bankTransaction);
                await context.SaveChangesAsync();

                //send notification
                await notificationRepo.SendAsync(new SendNotificationDto()
                {
                    SenderId = user.Id,
                    ObjectId = bankTransaction.Id,
                    ObjectCode = bankTransaction.Code,
                    NotificationType = NotificationType.RechargeBalance,
                });


            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns one page of transfers plus the total count. pageNum is zero-based, and a null
        /// sort falls back to newest PaymentDate first.
        /// </summary>
        public async Task<CommonResponseDto<IEnumerable<BankTransactionDto>>> GetAllBankTransactionAsync(Guid? userId, int pageSize,
            int pageNum, List<BankTransactionStatus> bankTransactionStatus, BankTransactionSort? bankTransactionSort, bool? isAsc,
            string? search, double? value, DateTime? from, DateTime? to)
        {
            try
            {
                // Only the first role claim is read. Callers who are neither Employee nor
                // SuperAdmin have userId overwritten with their own NameIdentifier, so they only
                // ever see their own transfers.
                var role = httpContextAccessor.HttpContext!.User.Claims.Where(c => c.Type == ClaimTypes.Role).Select(c => c.Value).FirstOrDefault();
                if (role != "Employee" && role != "SuperAdmin")
                {
                    userId = Guid.Parse(httpContextAccessor.HttpContext.User.Claims
                        .Where(c => c.Type == ClaimTypes.NameIdentifier)
                        .Select(c => c.Value).FirstOrDefault()!);
                }

                // An empty status list matches every status. Text search matches code, any name
                // part, bank name or transaction number. Dates are compared by day only and both
                // bounds are inclusive, so equal from and to return that single day.
                Expression<Func<BankTransactionModel, bool>> filter = b => b.IsValid &&
                (!userId.HasValue || b.UserId == userId) &&
                (bankTransactionStatus.Count == 0 || bankTransactionStatus.Contains(b.BankTransactionStatus)) &&
                (string.IsNullOrEmpty(search) || b.Code.Contains(search) || b.User.FirstName.Contains(search) || b.User.MiddleName.Contains(search) || b.User.LastName.Contains(search) || b.BankName.Contains(search) || b.TransactionNumber.Contains(search)) &&
                (!value.HasValue || b.Value == value) &&
                (!from.HasValue || b.PaymentDate.Date >= from.Value.Date) &&
                (!to.HasValue || b.PaymentDate.Date <= to.Value.Date);

                var query = context.BankTransaction.Where(filter);

                if (bankTransactionSort.HasValue)
                {
                    // When a sort is given without isAsc, it runs descending.
                    query = bankTransactionSort switch
                    {
                        BankTransactionSort.Code => isAsc == true ? query.OrderBy(b => b.Code) : query.OrderByDescending(b => b.Code),
                        BankTransactionSort.BankName => isAsc == true ? query.OrderBy(b => b.BankName) : query.OrderByDescending(b => b.BankName),
                        BankTransactionSort.Date => isAsc == true ? query.OrderBy(b => b.PaymentDate) : query.OrderByDescending(b => b.PaymentDate),
                        BankTransactionSort.Value => isAsc == true ? query.OrderBy(b => b.Value) : query.OrderByDescending(b => b.Value),
                        BankTransactionSort.TransactionNumber => isAsc == true ? query.OrderBy(b => b.TransactionNumber) : query.OrderByDescending(b => b.TransactionNumber),
                        BankTransactionSort.BankTransactionStatus => isAsc == true ? query.OrderBy(b => b.BankTransactionStatus) : query.OrderByDescending(b => b.BankTransactionStatus),
                        _ => query.OrderByDescending(b => b.PaymentDate),
                    };
                }
                else
                {
                    query = query.OrderByDescending(b => b.PaymentDate);
                }

                // Paging skips pageSize * pageNum rows: pageSize 10 and pageNum 2 skip 20 and
                // return rows 21 to 30 in the chosen order.
                var data = await query.Skip(pageSize * pageNum).Take(pageSize).Select(e => new BankTransactionDto
                {
                    Id = e.Id,
                    Code = e.Code,
                    Value = e.Value,
                    Message = e.Message,
                    BankName = e.BankName,
                    ImageUrl = e.ImageUrl,
                    PaymentDate = e.PaymentDate,
                    ResponseDate = e.ResponseDate,
                    TransactionNumber = e.TransactionNumber,
                    BankTransactionStatus = e.BankTransactionStatus,
                    User = new()
                    {
                        Id = e.UserId,
                        Code = e.User.Code,
                        Name = e.User.FullName,
                    }
                }).ToListAsync();

                // The total is counted with the same filter but without ordering or paging, so it
                // covers all matching rows.
                var count = await context.BankTransaction.Where(filter).CountAsync();

                return new CommonResponseDto<IEnumerable<BankTransactionDto>>(data, pageSize, pageNum, count);
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// Marks a valid Pending transfer as Rejected with the given message, without touching the
        /// balance, then emails and notifies the owner.
        /// </summary>
        public async Task RejectBankTransaction(Guid Id, string Message)
        {
            try
            {
                BankTransactionModel bankTransaction = await context.BankTransaction.Where(e => e.IsValid && e.Id == Id).Include(b => b.User).FirstOrDefaultAsync()
                    ?? throw new NotFoundException("Bank Transaction Not Found");
                if (bankTransaction.BankTransactionStatus != BankTransactionStatus.Pending)
                    throw new ValidException("Bank Transaction is already answered");

                bankTransaction.BankTransactionStatus = BankTransactionStatus.Rejected;
                bankTransaction.Message = Message;
                bankTransaction.ResponseDate = DateTime.UtcNow;

                context.BankTransaction.Update(bankTransaction);
                await context.SaveChangesAsync();


                //send transaction reject email
                try
                {
                    StreamReader streamReader = new StreamReader(this.hostingEnvironment.WebRootPath + Constants.RejectBankTransactionTemplatePath);
                    string mailtext = await streamReader.ReadToEndAsync();
                    streamReader.Close();

                    // Template placeholders are {0} the transaction code and {1} the rejection
                    // message.
                    mailtext = string.Format(mailtext, bankTransaction.Code, Message);

                    this.mailService.SendEmailAsync(new MailRequest()
                    {
                        Body = mailtext,
                        Subject = "Reject transaction",
                        ToEmails = [bankTransaction.User.Email],
                    });
                }
                catch (Exception ex){ }
                //send notification
                await notificationRepo.SendAsync(new SendNotificationDto()
                {
                    ObjectId = bankTransaction.Id,
                    ObjectCode = bankTransaction.Code,
                    RecipientId = bankTransaction.UserId,
                    NotificationType = NotificationType.RejectBankTransaction,
                });
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// Edits a transfer within the cool-down window. What changes depends on the stored status
        /// and the requested one, and any balance change is made on the tracked User.
        /// </summary>
        public async Task UpdateAsync(Guid id, string transactionNumber, DateTime paymentDay, double value, BankTransactionStatus bankTransactionStatus, string reason)
        {
            try
            {
                var transaction = await context.BankTransaction
                    .Where(x => x.IsValid && x.Id == id).Include(b => b.User)
                    .FirstOrDefaultAsync() ?? throw new NotFoundException("Bank transaction not found");

                // Rows never answered (no ResponseDate) skip the time check. With a 24-hour limit,
                // a row answered 25 hours ago throws ValidException.
                if (transaction.ResponseDate.HasValue)
                {
                    if ((DateTime.UtcNow - transaction.ResponseDate.Value).TotalHours > Constants.BankTransactionCoolDownInHours)
                    {
                        throw new ValidException($"Can not update after {Constants.BankTransactionCoolDownInHours} hours");
                    }
                }

                // For Directed rows, only the date, number and amount change. The old amount is
                // taken off the balance and the new one added: balance 100, old 30, new 50 gives
                // 120. The requested status and reason are not used here.
                if (transaction.BankTransactionStatus == BankTransactionStatus.Directed)
                {
                    transaction.PaymentDate = paymentDay;
                    transaction.TransactionNumber = transactionNumber;
                    transaction.User.Balance -= transaction.Value;
                    transaction.Value = value;
                    transaction.User.Balance += value;
                }
                else if (transaction.BankTransactionStatus == BankTransactionStatus.Accepted && bankTransactionStatus == BankTransactionStatus.Rejected)
                {
                    transaction.User.Balance -= transaction.Value;
                    transaction.BankTransactionStatus = bankTransactionStatus;
                    transaction.Message = reason;
                    // This mail helper rethrows, so a template failure stops the method before the
                    // save and nothing is persisted.
                    SendSorryOfAcceptBankTransactionEmail(transaction.User.Email, transaction.TransactionNumber, reason);
                }
                else if (transaction.BankTransactionStatus == BankTransactionStatus.Rejected && bankTransactionStatus == BankTransactionStatus.Accepted)
                {
                    transaction.User.Balance += transaction.Value;
                    transaction.BankTransactionStatus = bankTransactionStatus;
                    SendSorryOfRejectBankTransactionEmail(transaction.User.Email, transaction.Code , transaction.Value , transaction.User.Balance);
                }

                // One save persists both the transaction and the included User's balance, because
                // both are tracked.
                await context.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// Template placeholders are {0} the transaction number and {1} the reason. Unlike the mail
        /// in Accept and Reject, errors here reach the caller.
        /// </summary>
        public void SendSorryOfAcceptBankTransactionEmail(string email, string transactionNumber, string reason)
        {
            try
            {
                StreamReader streamReader = new StreamReader(this.hostingEnvironment.WebRootPath + Constants.SorryOfAcceptBankTransactionTemplatePath);
                string mailtext = streamReader.ReadToEnd();
                streamReader.Close();

                mailtext = string.Format(mailtext, transactionNumber, reason);

                this.mailService.SendEmailAsync(new MailRequest()
                {
                    Body = mailtext,
                    Subject = "Apologize of transaction",
                    ToEmails = [email],
                });
            }
            catch (Exception ex)
            {
                throw;
            }

        }

        /// <summary>
        /// Template placeholders: {0} is the transaction code, {1} the amount and
        /// {2} the resulting balance.
        /// </summary>
        public void SendSorryOfRejectBankTransactionEmail(string email, string transactionCode , double value , double balance)
        {
            try
            {
                StreamReader streamReader = new StreamReader(this.hostingEnvironment.WebRootPath + Constants.SorryOfRejectBankTransactionTemplatePath);
                string mailtext = streamReader.ReadToEnd();
                streamReader.Close();

                mailtext = string.Format(mailtext, transactionCode , value , balance);

                this.mailService.SendEmailAsync(new MailRequest()
                {
                    Body = mailtext,
                    Subject = "Apologize of transaction",
                    ToEmails = [email],
                });
            }
            catch (Exception ex)
            {
                throw;
            }

        }

        /// <summary>
        /// Template has one placeholder, {0}, the removed amount.
        /// </summary>
        public void SorryToRemoveBankTransactionEmail(string email , double value)
        {
            try
            {
                StreamReader streamReader = new StreamReader(this.hostingEnvironment.WebRootPath + Constants.SorryToRemoveBankTransactionTemplatePath);
                string mailtext = streamReader.ReadToEnd();
                streamReader.Close();

                mailtext = string.Format(mailtext, value);

                this.mailService.SendEmailAsync(new MailRequest()
                {
                    Body = mailtext,
                    Subject = "Apologize of transaction",
                    ToEmails = [email],
                });
            }
            catch (Exception ex)
            {
                throw;
            }

        }


        /// <summary>
        /// Soft-deletes a transfer and takes back any value it had credited; a second call on the
        /// same id throws NotFoundException.
        /// </summary>
        public async Task RemoveAsync(Guid id, string message)
        {
            try
            {
                BankTransactionModel bankTransaction = await context.BankTransaction.Where(e => e.IsValid && e.Id == id).Include(b => b.User).FirstOrDefaultAsync()
                    ?? throw new NotFoundException("Bank Transaction Not Found");

                // A credited transfer (Accepted or Directed) takes its value back off the balance.
                if (bankTransaction.BankTransactionStatus == BankTransactionStatus.Accepted || bankTransaction.BankTransactionStatus == BankTransactionStatus.Directed)
                {
                    bankTransaction.User.Balance -= bankTransaction.Value;
                }

                // With IsValid false the row drops out of every query in this class, including the
                // duplicate-number check and numbering.
                bankTransaction.IsValid = false;
                bankTransaction.DeleteDate = DateTime.UtcNow;
                bankTransaction.Message = message;
                bankTransaction.ResponseDate = DateTime.UtcNow;
                await context.SaveChangesAsync();

                // The email is sent after the save, so a mail failure reaches the caller even
                // though the removal is already stored.
                SorryToRemoveBankTransactionEmail(bankTransaction.User.Email, bankTransaction.Value);
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        //to export wallet
        public async Task<(IFormFile, MemoryStream)> ExportWalletToExcelAsync(Guid? userId, List<BankTransactionStatus> bankTransactionStatus, string? search, double? value, DateTime? from, DateTime? to)
        {
            try
            {
                // Same conditions as the list filter, with the date bounds spelled out as cases;
                // the result is again inclusive by day. There is no role check here, so userId is
                // used as given.
                Expression<Func<BankTransactionModel, bool>> filter = b =>
                b.IsValid &&
                (!userId.HasValue || b.UserId == userId) &&
                (bankTransactionStatus.Count == 0 || bankTransactionStatus.Contains(b.BankTransactionStatus)) &&
                (string.IsNullOrEmpty(search) || b.Code.Contains(search) || b.User.FirstName.Contains(search) || b.User.MiddleName.Contains(search) || b.User.LastName.Contains(search) || b.BankName.Contains(search) || b.TransactionNumber.Contains(search)) &&
                (!value.HasValue || b.Value == value) &&
                 ((!from.HasValue && !to.HasValue) ||
                 ((from.HasValue && to.HasValue) ? (b.PaymentDate.Date >= from.Value.Date && b.PaymentDate.Date <= to.Value.Date) :
                 (from.HasValue ? b.PaymentDate.Date >= from.Value.Date : b.PaymentDate.Date <= to.Value.Date)));
                // All matches are loaded, newest CreateDate first, with no paging. They are read
                // without tracking because they are only written to the sheet.
                var bankTransactions = await context.BankTransaction.Where(filter).Include(b => b.User).OrderByDescending(b => b.CreateDate).AsNoTracking().ToListAsync();


                // XSSFWorkbook produces the .xlsx format that matches the content type set below.
                IWorkbook workbook = new XSSFWorkbook();

                ISheet sheet = workbook.CreateSheet("Bank transactions");

                ICellStyle headStyle = workbook.CreateCellStyle();
                IFont font = workbook.CreateFont();
                font.IsBold = true;
                headStyle.SetFont(font);

                // Row 0 holds seven bold headers; data rows start at index 1 in the same column
                // order.
                IRow headerRow = sheet.CreateRow(0);
                headerRow.CreateCell(0).SetCellValue("Document number");
                headerRow.Cells[0].CellStyle = headStyle;

                headerRow.CreateCell(1).SetCellValue("User name");
                headerRow.Cells[1].CellStyle = headStyle;

                headerRow.CreateCell(2).SetCellValue("Bank name");
                headerRow.Cells[2].CellStyle = headStyle;

                headerRow.CreateCell(3).SetCellValue("Transaction number");
                headerRow.Cells[3].CellStyle = headStyle;

                headerRow.CreateCell(4).SetCellValue("Amount");
                headerRow.Cells[4].CellStyle = headStyle;

                headerRow.CreateCell(5).SetCellValue("Transaction date");
                headerRow.Cells[5].CellStyle = headStyle;


                headerRow.CreateCell(6).SetCellValue("Payment status");
                headerRow.Cells[6].CellStyle = headStyle;



                int rowIndex = 1;
                foreach (var item in bankTransactions)
                {
                    int cellIndex = 0;
                    var dataRow = sheet.CreateRow(rowIndex);

                    dataRow.CreateCell(cellIndex).SetCellValue(item.Code);
                    cellIndex++;

                    dataRow.CreateCell(cellIndex).SetCellValue(item.User.FullName);
                    cellIndex++;

                    dataRow.CreateCell(cellIndex).SetCellValue(item.BankName);
                    cellIndex++;

                    dataRow.CreateCell(cellIndex).SetCellValue(item.TransactionNumber);
                    cellIndex++;

                    // Amount is written as text with a "$" suffix, so 25.5 becomes "25.5$" and the
                    // cell is not numeric.
                    dataRow.CreateCell(cellIndex).SetCellValue(item.Value + "$");
                    cellIndex++;

                    // "D" is the long date pattern of the current culture, so the text varies with
                    // server culture.
                    dataRow.CreateCell(cellIndex).SetCellValue(item.PaymentDate.ToString("D"));
                    cellIndex++;

                    // Each of the four listed statuses is written by its enum name.
                    dataRow.CreateCell(cellIndex).SetCellValue(item.BankTransactionStatus switch
                    {
                        BankTransactionStatus.Directed => BankTransactionStatus.Directed.ToString(),
                        BankTransactionStatus.Pending => BankTransactionStatus.Pending.ToString(),
                        BankTransactionStatus.Accepted => BankTransactionStatus.Accepted.ToString(),
                        BankTransactionStatus.Rejected => BankTransactionStatus.Rejected.ToString(),
                    });

                    rowIndex++;
                }


                var memoryStream = new MemoryStream();
                // The false argument lets NPOI close the stream after writing; ToArray still works
                // on a closed MemoryStream, which is why the bytes are copied into a fresh one.
                workbook.Write(memoryStream, false);

                MemoryStream ms = new MemoryStream(memoryStream.ToArray());
                string fileName = "List of bank transactions.xlsx";
                // The form file reads from ms starting at offset 0. Both are returned, so the
                // caller must keep ms open while the file is read and dispose it afterwards.
                IFormFile file = new FormFile(ms, 0, ms.Length, null, fileName)
                {
                    Headers = new HeaderDictionary(),
                    ContentType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                };

                return (file, ms);

            }
            catch (Exception ex)
            {
                throw;
            }
        }




    }
}
