/*
 * Credits user wallets and pages through the wallet history. AddBalance runs in one database
 * transaction: it checks the user, optionally records a bank transaction, raises the balance and
 * logs a history row, then commits. For bank payments it then mails a receipt built by
 * SendAddBalanceDirectlyEmail. The three history queries share one shape: newest first, zero-based
 * paging, and a separate count of all matching rows for the response.
 */
using ObroVo_Database.Models.Auth;
using ObroVo_Database.Models.Wallet;
using ObroVo_Database.SQLConnection;
using ObroVo_DTO.CommonDto;
using ObroVo_DTO.Mail;
using ObroVo_DTO.Users;
using ObroVo_DTO.Wallet;
using PelmeLio.Authentication;
using PelmeLio.Users;
using PelmeLio.Util.KeyCodeUtil;
using ObroVo_Services.MailService;
using ObroVo_SharedKernal.Enum;
using ObroVo_SharedKernal.Exceptions;
using ObroVo_SharedKernal.Helper;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using System.Transactions;

namespace PelmeLio.Wallet
{
    public class WalletRepository : IWalletRepository
    {
        private readonly LCDbContext context;
        private readonly IKeyCodeRepository keyCodeRepository;
        protected readonly IWebHostEnvironment hostingEnvironment;
        protected readonly IMailService mailService;
        private readonly IAuthenticationRepository authenticationRepository;
        public WalletRepository(LCDbContext context,
            IAuthenticationRepository authenticationRepository,
            IKeyCodeRepository keyCodeRepository,
            IWebHostEnvironment hostingEnvironment,
            IMailService mailService)
        {
            this.context = context;
            this.authenticationRepository = authenticationRepository;
            this.keyCodeRepository = keyCodeRepository;
            this.hostingEnvironment = hostingEnvironment;
            this.mailService = mailService;
        }


        /// <summary>
        /// Adds Value to the balance as given, so a negative Value lowers it. transactionNumber and
        /// paymentDate must both be set for a bank transaction record and a receipt mail to be
        /// produced.
        /// </summary>
        public async Task AddBalance(Guid UserId, double Value, string? transactionNumber = null, DateTime? paymentDate = null)
        {
            try
            {
                string bankTransactionCode = string.Empty;
                await context.Database.BeginTransactionAsync();
                // Only valid users count. A missing user or a non-active account throws inside the
                // try, so the open transaction is rolled back before the exception reaches the
                // caller.
                var user = await context.Users.Where(e => e.IsValid && e.Id == UserId)
              .FirstOrDefaultAsync() ?? throw new NotFoundException("User Not Found");

                if (user.AccountStatus != AccountStatus.Active)
                {
                    throw new ValidException("User not active");
                }


                if (!string.IsNullOrEmpty(transactionNumber) && paymentDate.HasValue)
                {
                    int maxValue = 0;
                    // The next increment number is the highest among valid bank transactions plus
                    // one, starting at 1 when none exist. With a maximum of 41 the code becomes
                    // "T0042"; with none it is "T001".
                    if (await context.BankTransaction.Where(p => p.IsValid).AnyAsync())
                    {
                        maxValue = await context.BankTransaction.Where(p => p.IsValid).MaxAsync(p => p.IncrementNumber);

                    }

                    var bankTransactionEntry = await context.BankTransaction.AddAsync(new BankTransactionModel()
                    {
                        Value = Value,
                        UserId = UserId,
                        Code = "T00" + (maxValue + 1),
                        IncrementNumber = maxValue + 1,
                        ResponseDate = DateTime.UtcNow,
                        PaymentDate = paymentDate.Value,
                        TransactionNumber = transactionNumber,
                        BankTransactionStatus = BankTransactionStatus.Directed
                    });

                    // This save is still inside the transaction, so a later failure rolls the bank
                    // transaction back together with the balance change.
                    await context.SaveChangesAsync();

                    bankTransactionCode = bankTransactionEntry.Entity.Code;
                }


                user.Balance += Value;
                // Update marks the whole user entity as modified. The balance and the history row
                // are written by the next SaveChangesAsync in one go.
                context.Users.Update(user);

                await context.WalletHistory.AddAsync(new WalletHistory
                {
                    User = user,
                    Value = Value
                });
                await context.SaveChangesAsync();

                await context.Database.CommitTransactionAsync();

                // The mail goes out after the commit, so its failure is swallowed and the credit stands.
                if (!string.IsNullOrEmpty(transactionNumber) && paymentDate.HasValue)
                {
                    try
                    {
                        SendAddBalanceDirectlyEmail(user.Email, bankTransactionCode, Value, user.Balance);
                    }
                    catch (Exception) { }
                }

            }
            catch (Exception)
            {
                // Any failure before the commit, including the validation exceptions above, undoes
                // all writes and is rethrown unchanged.
                await context.Database.RollbackTransactionAsync();
                throw;
            }


        }


        public async Task<CommonResponseDto<IEnumerable<WalletDto>>> GetAllWalletHistories(int pageSize = 20, int pageNum = 0)
        {
            try
            {
                // pageNum is zero-based: with pageSize 20 and pageNum 2, 40 rows are skipped and
                // rows 41 to 60 are returned.
                var histories = await context.WalletHistory.Where(e => e.IsValid)
               .OrderByDescending(e => e.CreateDate)
               .Skip(pageSize * pageNum).Take(pageSize)
               .Select(e => new WalletDto
               {
                   Id = e.Id,
                   CreationDate = e.CreateDate,
                   Value = e.Value,
                   User = new UserDto
                   {
                       Id = e.UserId,
                       Code = e.User.Code,
                       Name = e.User.FullName,
                   }
               }).ToListAsync();



                // The count ignores paging so the response can report the total number of valid
                // history rows.
                var count = await context.WalletHistory.Where(e => e.IsValid).CountAsync();
                return new CommonResponseDto<IEnumerable<WalletDto>>(histories, pageSize, pageNum, count);
            }
            catch (Exception)
            {
                throw;
            }

        }

        public async Task<CommonResponseDto<IEnumerable<WalletDto>>> GetAllWalletHistoriesByCurrentUser(int pageSize = 20, int pageNum = 0)
        {
            try
            {
                // The current user comes from the authentication repository. The DTO here leaves
                // out the user Code that the all-users listing fills in.
                var user = await authenticationRepository.GetCurrentUser();

                var histories = await context.WalletHistory.Where(e => e.IsValid && e.UserId == user.Id)
               .OrderByDescending(e => e.CreateDate)
               .Skip(pageSize * pageNum).Take(pageSize)
               .Select(e => new WalletDto
               {
                   Id = e.Id,
                   Value = e.Value,
                   CreationDate = e.CreateDate,
                   User = new UserDto
                   {
                       Id = e.UserId,
                       Name = e.User.FullName,
                   }
               }).ToListAsync();

                var count = await context.WalletHistory.Where(e => e.IsValid && e.UserId == user.Id).CountAsync();
                return new CommonResponseDto<IEnumerable<WalletDto>>(histories, pageSize, pageNum, count);
            }
            catch (Exception)
            {
                throw;
            }

        }

        public async Task<CommonResponseDto<IEnumerable<WalletDto>>> GetAllWalletHistoriesByUser(Guid UserId, int pageSize = 20, int pageNum = 0)
        {
            try
            {

                // Same query as the current-user listing, but for any user id given. An unknown id
                // yields an empty page and a count of 0.
                var histories = await context.WalletHistory.Where(e => e.IsValid && e.UserId == UserId)
               .OrderByDescending(e => e.CreateDate)
               .Skip(pageSize * pageNum).Take(pageSize)
               .Select(e => new WalletDto
               {
                   Id = e.Id,
                   Value = e.Value,
                   CreationDate = e.CreateDate,
                   User = new UserDto
                   {
                       Id = e.UserId,
                       Name = e.User.FullName,
                   }
               }).ToListAsync();

                var count = await context.WalletHistory.Where(e => e.IsValid && e.UserId == UserId).CountAsync();
                return new CommonResponseDto<IEnumerable<WalletDto>>(histories, pageSize, pageNum, count);
            }
            catch (Exception)
            {
                throw;
            }
        }



        public void SendAddBalanceDirectlyEmail(string email,
       string bankTransactionCode, double value, double balance)
        {
            // The template path is the web root joined to a constant by plain string
            // concatenation, so the constant must supply its own leading separator.
            var streamReader = new StreamReader(this.hostingEnvironment.WebRootPath + Constants.AddBalanceDirectlyTemplatePath);
            var body = streamReader.ReadToEnd();
            streamReader.Close();

            // The template's placeholders {0}, {1} and {2} receive the transaction code, the
            // credited value and the new balance. Stray braces in the template make string.Format
            // throw.
            body = string.Format(body, bankTransactionCode
                , value, balance);

            var mailRequest = new MailRequest()
            {
                ToEmails = new() { email },
                Body = body,
                Subject = "Add balance"
            };

            // The returned task is not awaited, so this method returns before the mail is sent,
            // and failures during sending do not reach AddBalance.
            mailService.SendEmailAsync(mailRequest);
        }
    }
}
