/*
 * Reads and changes account records for companies and normal users through the EF Core context,
 * and turns filtered lists into Excel files. Lookups by id or by the signed-in principal project
 * rows straight into DTOs and throw NotFoundException when nothing matches; the current-user
 * lookups first resolve the account through UserManager from the HTTP context. The list methods
 * build one filter expression, apply a sort and zero-based paging, then run the same filter again
 * as a count so the response carries the full total. The activate and reject methods load the
 * account from the Users set, save the new status, and only then fill a template file from the web
 * root and hand a mail to IMailService without waiting for it. The export methods load every
 * match, write a bold header row and one row per record with NPOI, and return the bytes both as an
 * IFormFile and as the MemoryStream behind it.
 */
using ObroVo_Database.Models.Auth;
using ObroVo_Database.SQLConnection;
using ObroVo_DTO.CommonDto;
using ObroVo_DTO.Mail;
using ObroVo_DTO.Partner;
using ObroVo_DTO.Users;
using PelmeLio.Util.KeyCodeUtil;
using ObroVo_Services.MailService;
using ObroVo_SharedKernal.Enum;
using ObroVo_SharedKernal.Exceptions;
using ObroVo_SharedKernal.Helper;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace PelmeLio.Users
{
    /// <summary>
    /// Where a method wraps its body in try/catch, the catch rethrows with a bare throw, so callers
    /// see the original NotFoundException, ValidException or UnauthorizedException with its stack
    /// trace unchanged.
    /// </summary>
    public class UserRepository : IUserRepository
    {
        /// <summary>
        /// One context is shared by every query and by SaveChangesAsync. Accounts loaded by the
        /// status methods are tracked here, so setting AccountStatus and saving writes just that
        /// change.
        /// </summary>
        private readonly LCDbContext context;
        /// <summary>
        /// Used only after a status change has been saved. The send is started but not awaited.
        /// </summary>
        private readonly IMailService mailService;
        /// <summary>
        /// Turns the signed-in principal into its UserModel in the two current-user lookups.
        /// </summary>
        private readonly UserManager<UserModel> userManager;
        private readonly IKeyCodeRepository keyCodeRepository;
        /// <summary>
        /// Supplies WebRootPath, the folder that the mail template paths are appended to.
        /// </summary>
        protected readonly IWebHostEnvironment hostingEnvironment;
        /// <summary>
        /// Gives access to the current request's principal. HttpContext is null outside a request,
        /// and the current-user methods then treat the caller as not authenticated.
        /// </summary>
        private readonly IHttpContextAccessor httpContextAccessor;

        public UserRepository(LCDbContext context, IHttpContextAccessor httpContextAccessor, UserManager<UserModel> userManager, IKeyCodeRepository keyCodeRepository, IWebHostEnvironment hostingEnvironment, IMailService mailService)
        {
            this.context = context;
            this.userManager = userManager;
            this.httpContextAccessor = httpContextAccessor;
            this.keyCodeRepository = keyCodeRepository;
            this.hostingEnvironment = hostingEnvironment;
            this.mailService = mailService;
        }

        /// <summary>
        /// Projects the company with this Id into CompanyInfoDto in one query. Only partners and
        /// attachment rows whose IsValid is set are kept, and each list is reduced to file URLs;
        /// each partner becomes a PartnerDto carrying its own valid attachment URLs. The company
        /// row itself is not tested for IsValid here, so a company marked invalid is still
        /// returned. No match throws NotFoundException.
        /// </summary>
        public async Task<CompanyInfoDto> GetCompany(Guid Id)
        {
            return await context.Company.Include(e => e.Partners).Include(e => e.Attachments).Include(e => e.CompanyAttachments).Include(e => e.DirectorAttachments).Where(e => e.Id == Id).Select(e => new CompanyInfoDto
            {
                Id = e.Id,
                FirstName = e.FirstName,
                LastName = e.LastName,
                Address = e.Address,
                DirectorEmail = e.DirectorEmail,
                CreationDate = e.CreationDate,
                CompanyName = e.CompanyName,
                CountryId = e.CountryId,
                CityId = e.CityId,
                CompanyEmail = e.Email,
                Code = e.Code,
                Balance = e.Balance,
                AccountStatus = e.AccountStatus,
                RegistrationNo = e.RegistrationNo,
                RegistrationDate = e.RegistrationDate,
                DirectorName = e.DirectorName,
                DirectorNationality = e.DirectorNationality,
                EmployeesCount = e.EmployeesCount,
                MiddleName = e.MiddleName,
                CityName = e.CityName,
                CountryName = e.CountryName,
                PartnersCount = e.PartnersCount,
                Partners = e.Partners.Where(e => e.IsValid).Select(e => new PartnerDto { Id = e.Id, Name = e.Name, PartnersAttachmentsUrls = e.PartnersAttachments.Where(e => e.IsValid).Select(e => e.FileUrl).ToList() }).ToList(),
                PhoneNumber = e.PhoneNumber,
                CompanyWebsiteLink = e.CompanyWebsiteLink,
                Attachments = e.Attachments.Where(e => e.IsValid).Select(e => e.FileUrl).ToList(),
                CompanyAttachments = e.CompanyAttachments.Where(e => e.IsValid).Select(e => e.FileUrl).ToList(),
                DirectorAttachments = e.DirectorAttachments.Where(e => e.IsValid).Select(e => e.FileUrl).ToList(),
            }).FirstOrDefaultAsync() ?? throw new NotFoundException("Company Not Found");
        }

        /// <summary>
        /// Same projection as GetCompany, but the Id comes from the signed-in account. The company
        /// row is looked up with the Id of the UserModel that UserManager resolves, so a company
        /// and its user account share one key.
        /// </summary>
        public async Task<CompanyInfoDto> GetCurrentCompany()
        {
            try
            {
                // The null-conditional yields null when there is no HttpContext, and that case
                // falls into the not-authenticated branch.
                var user = httpContextAccessor.HttpContext?.User;

                // All three checks must pass. A principal with no identity or an anonymous
                // identity is rejected with UnauthorizedException rather than NotFoundException.
                if (user != null && user.Identity != null && user.Identity.IsAuthenticated)
                {
                    // GetUserAsync finds the account from the user id claim carried by the
                    // principal.
                    UserModel? userModel = await userManager.GetUserAsync(user);

                    // Partners are loaded together with their attachments. The filters inside the
                    // projection still drop invalid partners and invalid attachment rows.
                    return await context.Company.Include(e => e.Partners).ThenInclude(e => e.PartnersAttachments).Include(e => e.Attachments).Include(e => e.CompanyAttachments).Include(e => e.DirectorAttachments).Where(e => e.Id == userModel.Id).Select(e => new CompanyInfoDto
                    {
                        Id = e.Id,
                        FirstName = e.FirstName,
                        LastName = e.LastName,
                        Address = e.Address,
                        DirectorEmail = e.DirectorEmail,
                        CreationDate = e.CreationDate,
                        CompanyName = e.CompanyName,
                        CountryId = e.CountryId,
                        CityId = e.CityId,
                        CompanyEmail = e.Email,
                        Code = e.Code,
                        Balance = e.Balance,
                        AccountStatus = e.AccountStatus,
                        RegistrationNo = e.RegistrationNo,
                        RegistrationDate = e.RegistrationDate,
                        DirectorName = e.DirectorName,
                        DirectorNationality = e.DirectorNationality,
                        EmployeesCount = e.EmployeesCount,
                        MiddleName = e.MiddleName,
                        CityName = e.CityName,
                        CountryName = e.CountryName,
                        PartnersCount = e.PartnersCount,
                        Partners = e.Partners.Where(e => e.IsValid).Select(e => new PartnerDto { Id = e.Id, Name = e.Name, PartnersAttachmentsUrls = e.PartnersAttachments.Where(e => e.IsValid).Select(e => e.FileUrl).ToList() }).ToList(),
                        PhoneNumber = e.PhoneNumber,
                        CompanyWebsiteLink = e.CompanyWebsiteLink,
                        Attachments = e.Attachments.Where(e => e.IsValid).Select(e => e.FileUrl).ToList(),
                        CompanyAttachments = e.CompanyAttachments.Where(e => e.IsValid).Select(e => e.FileUrl).ToList(),
                        DirectorAttachments = e.DirectorAttachments.Where(e => e.IsValid).Select(e => e.FileUrl).ToList(),
                    }).FirstOrDefaultAsync() ?? throw new NotFoundException("Company Not Found");
                }
                else
                {
                    // Raised inside the try, it passes through the catch unchanged.
                    throw new UnauthorizedException("User is not Authenticated");
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Lists companies waiting for review: valid rows in Inactive status, optionally narrowed
        /// by a search term and a creation-date range, then sorted and cut to one page. Companies
        /// that are Active, Rejected or DeActivated do not appear here.
        /// </summary>
        public async Task<CommonResponseDto<IEnumerable<CompanyDto>>> GetCompanyWaitingBoard(int pageSize, int pageNum, string search, CompanySort? companySort, bool? isAsc, DateTime? from, DateTime? to)
        {
            try
            {
                // Search is a substring match on code, first, middle or last name, company name or
                // email; a null or empty search skips it. Date bounds compare only the date part,
                // so both ends count as whole days and are inclusive: a to value late in a day
                // still keeps every company created on that day. Keeping the filter as an
                // expression lets EF Core translate it to SQL and lets the count below reuse it.
                System.Linq.Expressions.Expression<Func<CompanyModel, bool>>? where = e => e.IsValid && e.AccountStatus == AccountStatus.Inactive && (string.IsNullOrEmpty(search) || e.Code.Contains(search) || e.FirstName.Contains(search) || e.LastName.Contains(search) || e.MiddleName.Contains(search) || e.CompanyName.Contains(search) || e.Email.Contains(search)) && (!from.HasValue || e.CreationDate.Date >= from.Value.Date) && (!to.HasValue || e.CreationDate.Date <= to.Value.Date);
                var queryable = context.Company.Where(where);

                // With no sort chosen, the list comes back newest first.
                if (companySort != null)
                {
                    switch (companySort)
                    {
                        case CompanySort.Code:
                            // isAsc is read only when a sort is given. A sort without a
                            // direction runs descending.
                            queryable = isAsc == true
                                ? queryable.OrderBy(c => c.Code)
                                : queryable.OrderByDescending(c => c.Code);
                            break;
                        case CompanySort.CompanyName:
                            queryable = isAsc == true
                                ? queryable.OrderBy(c => c.CompanyName)
                                : queryable.OrderByDescending(c => c.CompanyName);
                            break;
                        case CompanySort.OwnerName:
                            queryable = isAsc == true
                                ? queryable.OrderBy(c => c.FullName)
                                : queryable.OrderByDescending(c => c.FullName);
                            break;
                        case CompanySort.CreationDate:
                            queryable = isAsc == true
                                ? queryable.OrderBy(c => c.CreationDate)
                                : queryable.OrderByDescending(c => c.CreationDate);
                            break;
                        // A CompanySort value without its own case also falls back to newest first
                        // and ignores isAsc.
                        default:
                            queryable = queryable
                                .OrderByDescending(c => c.CreationDate);
                            break;
                    }
                }
                else
                {
                    queryable = queryable
                        .OrderByDescending(c => c.CreationDate);
                }
                // pageNum is zero-based: with pageSize 20 and pageNum 2, Skip(40) drops the first
                // two pages and Take(20) returns rows 41 to 60. Sorting is applied before Skip, so
                // pages follow the chosen order.
                var companies = await queryable.Skip(pageSize * pageNum).Take(pageSize).Select(e => new CompanyDto
                {
                    Id = e.Id,
                    Code = e.Code,
                    OwnerName = e.FullName,
                    CountryId = e.CountryId,
                    CompanyEmail = e.Email,
                    CityId = e.CityId,
                    CompanyName = e.CompanyName,
                    CreationDate = e.CreationDate
                }).ToListAsync();

                // The count reuses the filter on a fresh query without sort or paging, so it is
                // the total of all matching companies, not the size of this page. With 45 matches
                // and pageSize 20, page 2 holds 5 rows and count is still 45.
                int count = await context.Company.Where(where).CountAsync();

                // The response carries the page items together with the paging inputs and the
                // total.
                return new CommonResponseDto<IEnumerable<CompanyDto>>(companies, pageSize, pageNum, count);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Lists companies of any status. An empty accountStatuses list means no status filter; a
        /// non-empty one keeps only those statuses.
        /// </summary>
        public async Task<CommonResponseDto<IEnumerable<CompanyDto>>> GetAllCompanies(int pageSize, int pageNum, string search, CompanySort? companySort, bool? isAsc, List<AccountStatus> accountStatuses, DateTime? from, DateTime? to)
        {
            try
            {
                // accountStatuses must not be null, because Any() is called on it. Search looks in
                // code, names, company name and email.
                System.Linq.Expressions.Expression<Func<CompanyModel, bool>>? where = e => e.IsValid && (!accountStatuses.Any() || accountStatuses.Contains(e.AccountStatus)) && (string.IsNullOrEmpty(search) || e.Code.Contains(search) || e.FirstName.Contains(search) || e.LastName.Contains(search) || e.MiddleName.Contains(search) || e.CompanyName.Contains(search) || e.Email.Contains(search)) && (!from.HasValue || e.CreationDate.Date >= from.Value.Date) && (!to.HasValue || e.CreationDate.Date <= to.Value.Date);
                // The only difference from the waiting board is the status test in the filter, so
                // any status can appear here. The sort cases match those of the waiting board.
                var queryable = context.Company.Where(where);

                if (companySort != null)
                {
                    switch (companySort)
                    {
                        case CompanySort.CompanyName:
                            queryable = isAsc == true
                                ? queryable.OrderBy(e => e.CompanyName)
                                : queryable.OrderByDescending(e => e.CompanyName);
                            break;
                        case CompanySort.Code:
                            queryable = isAsc == true
                                ? queryable.OrderBy(e => e.Code)
                                : queryable.OrderByDescending(e => e.Code);
                            break;
                        case CompanySort.OwnerName:
                            queryable = isAsc == true
                                ? queryable.OrderBy(e => e.FullName)
                                : queryable.OrderByDescending(e => e.FullName);
                            break;
                        case CompanySort.CreationDate:
                            queryable = isAsc == true
                                ? queryable.OrderBy(e => e.CreationDate)
                                : queryable.OrderByDescending(e => e.CreationDate);
                            break;
                        // An unlisted sort value gives newest first whatever isAsc holds.
                        default:
                            queryable = queryable
                                .OrderByDescending(e => e.CreationDate);
                            break;
                    }
                }
                else
                {
                    queryable = queryable
                        .OrderByDescending(e => e.CreationDate);
                }

                // This projection also fills AccountStatus, since the list can mix statuses.
                // Paging is zero-based, as on the waiting board.
                var companies = await queryable.Skip(pageSize * pageNum).Take(pageSize).Select(e => new CompanyDto
                {
                    Id = e.Id,
                    Code = e.Code,
                    OwnerName = e.FullName,
                    CompanyEmail = e.Email,
                    CountryId = e.CountryId,
                    CityId = e.CityId,
                    AccountStatus = e.AccountStatus,
                    CompanyName = e.CompanyName,
                    CreationDate = e.CreationDate,
                }).ToListAsync();

                // The total again runs over the whole filtered set, independent of sort and page.
                int count = await context.Company.Where(where).CountAsync();

                return new CommonResponseDto<IEnumerable<CompanyDto>>(companies, pageSize, pageNum, count);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns one normal user by Id only while IsValid is set, so an invalid user and a
        /// missing one both throw NotFoundException. Attachments are reduced to the URLs of valid
        /// entries.
        /// </summary>
        public async Task<NormalUserInfoDto> GetNormalUser(Guid Id)
        {
            try
            {
                return await context.NormalUser.Include(e => e.Attachments).Where(e => e.Id == Id && e.IsValid).Select(e => new NormalUserInfoDto
                {
                    Id = e.Id,
                    FirstName = e.FirstName,
                    LastName = e.LastName,
                    MiddleName = e.MiddleName,
                    Code = e.Code,
                    CountryId = e.CountryId,
                    CityId = e.CityId,
                    NiceName = e.NiceName,
                    Email = e.Email,
                    Balance = e.Balance,
                    PassportUrl = e.PassportUrl,
                    AccountStatus = e.AccountStatus,
                    BirthDate = e.BirthDate,
                    CityName = e.CityName,
                    CountryName = e.CountryName,
                    CreationDate = e.CreationDate,
                    PhoneNumber = e.PhoneNumber,
                    AttachmentsUrls = e.Attachments.Where(e=>e.IsValid).Select(c => c.FileUrl).ToList()
                }).FirstOrDefaultAsync() ?? throw new NotFoundException("User Not Found");

            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Same lookup as GetNormalUser with the Id taken from the signed-in account through
        /// UserManager. An unauthenticated request throws UnauthorizedException before any database
        /// query.
        /// </summary>
        public async Task<NormalUserInfoDto> GetCureentNormalUser()
        {
            try
            {
                var user = httpContextAccessor.HttpContext?.User;
                // Missing HttpContext, missing identity or an anonymous identity all lead to the
                // else branch.
                if (user != null && user.Identity != null && user.Identity.IsAuthenticated)
                {
                    var userModel = await userManager.GetUserAsync(user);

                    // The signed-in account's Id must also match a valid NormalUser row. An
                    // account without one gets NotFoundException.
                    return await context.NormalUser.Include(e => e.Attachments).Where(e => e.Id == userModel.Id && e.IsValid).Select(e => new NormalUserInfoDto
                    {
                        Id = e.Id,
                        FirstName = e.FirstName,
                        LastName = e.LastName,
                        MiddleName = e.MiddleName,
                        Code = e.Code,
                        CountryId = e.CountryId,
                        CityId = e.CityId,
                        NiceName = e.NiceName,
                        Email = e.Email,
                        Balance = e.Balance,
                        PassportUrl = e.PassportUrl,
                        AccountStatus = e.AccountStatus,
                        BirthDate = e.BirthDate,
                        CityName = e.CityName,
                        CountryName = e.CountryName,
                        CreationDate = e.CreationDate,
                        PhoneNumber = e.PhoneNumber,
                        AttachmentsUrls = e.Attachments.Where(e => e.IsValid).Select(c => c.FileUrl).ToList()
                    }).FirstOrDefaultAsync() ?? throw new NotFoundException("User Not Found");
                }
                else
                {
                    throw new UnauthorizedException("User is not Authenticated");
                }
            }
            catch (Exception)
            {

                throw;
            }
        }

        /// <summary>
        /// Waiting list for normal users: valid and Inactive, optionally searched and bounded by
        /// date, then sorted and paged in the same way as the company waiting board.
        /// </summary>
        public async Task<CommonResponseDto<IEnumerable<NormalUserDto>>> GetNormalUserWaitingBoard(int pageSize, int pageNum, string search, NormalUserSort? normalUserSort, bool? isAsc, DateTime? from, DateTime? to)
        {
            try
            {
                // Search covers code and the three name parts only; email is not searched for
                // normal users. Dates compare by day, inclusive at both ends.
                System.Linq.Expressions.Expression<Func<NormalUserModel, bool>>? where = e => e.IsValid && e.AccountStatus == AccountStatus.Inactive && (string.IsNullOrEmpty(search) || e.Code.Contains(search) || e.FirstName.Contains(search) || e.LastName.Contains(search) || e.MiddleName.Contains(search)) && (!from.HasValue || e.CreationDate.Date >= from.Value.Date) && (!to.HasValue || e.CreationDate.Date <= to.Value.Date);
                var queryable = context.NormalUser.Where(where);

                // Without a sort the list is newest first. The name sorts use first name or last
                // name alone, not a combined name.
                if (normalUserSort != null)
                {
                    switch (normalUserSort)
                    {
                        case NormalUserSort.Code:
                            queryable = isAsc == true
                                ? queryable.OrderBy(e => e.Code)
                                : queryable.OrderByDescending(e => e.Code);
                            break;
                        case NormalUserSort.FirstName:
                            queryable = isAsc == true
                                ? queryable.OrderBy(e => e.FirstName)
                                : queryable.OrderByDescending(e => e.FirstName);
                            break;
                        case NormalUserSort.LastName:
                            queryable = isAsc == true
                                ? queryable.OrderBy(e => e.LastName)
                                : queryable.OrderByDescending(e => e.LastName);
                            break;
                        case NormalUserSort.CreationDate:
                            queryable = isAsc == true
                                ? queryable.OrderBy(e => e.CreationDate)
                                : queryable.OrderByDescending(e => e.CreationDate);
                            break;
                        // Any other sort value gives newest first and ignores isAsc.
                        default:
                            queryable = queryable
                                .OrderByDescending(e => e.CreationDate);
                            break;
                    }
                }
                else
                {
                    queryable = queryable
                        .OrderByDescending(e => e.CreationDate);
                }

                // AccountStatus is not filled in here; by the filter, every row on this board is
                // Inactive.
                var users = await queryable.Skip(pageSize * pageNum).Take(pageSize).Select(e => new NormalUserDto
                {
                    Id = e.Id,
                    Code = e.Code,
                    LastName = e.LastName,
                    FirstName = e.FirstName,
                    MiddleName = e.MiddleName,
                    CreationDate = e.CreationDate,
                    CountryId = e.CountryId,
                    CityId = e.CityId
                }).ToListAsync();

                // The total counts all matching Inactive users, not just this page.
                int count = await context.NormalUser.Where(where).CountAsync();

                return new CommonResponseDto<IEnumerable<NormalUserDto>>(users, pageSize, pageNum, count);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// All valid normal users, optionally limited to the given statuses. Search, date range,
        /// sorting and paging work as on the normal-user waiting board.
        /// </summary>
        public async Task<CommonResponseDto<IEnumerable<NormalUserDto>>> GetAllNormalUsers(int pageSize, int pageNum, string search, NormalUserSort? normalUserSort, bool? isAsc, List<AccountStatus> accountStatuses, DateTime? from, DateTime? to)
        {
            try
            {
                // accountStatuses must be non-null for Any() to run.
                System.Linq.Expressions.Expression<Func<NormalUserModel, bool>>? where = e => e.IsValid && (!accountStatuses.Any() || accountStatuses.Contains(e.AccountStatus)) && (string.IsNullOrEmpty(search) || e.Code.Contains(search) || e.FirstName.Contains(search) || e.LastName.Contains(search) || e.MiddleName.Contains(search)) && (!from.HasValue || e.CreationDate.Date >= from.Value.Date) && (!to.HasValue || e.CreationDate.Date <= to.Value.Date);
                // An empty accountStatuses list leaves every status in; a list holding only
                // Rejected keeps only rejected users.
                var queryable = context.NormalUser.Where(where);

                if (normalUserSort != null)
                {
                    switch (normalUserSort)
                    {
                        case NormalUserSort.Code:
                            queryable = isAsc == true
                                ? queryable.OrderBy(e => e.Code)
                                : queryable.OrderByDescending(e => e.Code);
                            break;
                        case NormalUserSort.FirstName:
                            queryable = isAsc == true
                                ? queryable.OrderBy(e => e.FirstName)
                                : queryable.OrderByDescending(e => e.FirstName);
                            break;
                        case NormalUserSort.LastName:
                            queryable = isAsc == true
                                ? queryable.OrderBy(e => e.LastName)
                                : queryable.OrderByDescending(e => e.LastName);
                            break;
                        case NormalUserSort.CreationDate:
                            queryable = isAsc == true
                                ? queryable.OrderBy(e => e.CreationDate)
                                : queryable.OrderByDescending(e => e.CreationDate);
                            break;
                        default:
                            queryable = queryable
                                .OrderByDescending(e => e.CreationDate);
                            break;
                    }
                }
                else
                {
                    queryable = queryable
                        .OrderByDescending(e => e.CreationDate);
                }

                // AccountStatus is included so that rows of different statuses can be told apart.
                var users = await queryable.Skip(pageSize * pageNum).Take(pageSize).Select(e => new NormalUserDto
                {
                    Id = e.Id,
                    LastName = e.LastName,
                    Code = e.Code,
                    CountryId = e.CountryId,
                    CityId = e.CityId,
                    AccountStatus = e.AccountStatus,
                    FirstName = e.FirstName,
                    MiddleName = e.MiddleName,
                    CreationDate = e.CreationDate
                }).ToListAsync();

                // Counts the whole filtered set, so with 7 matches and pageSize 5 the second page
                // holds 2 rows and count is 7.
                int count = await context.NormalUser.Where(where).CountAsync();

                return new CommonResponseDto<IEnumerable<NormalUserDto>>(users, pageSize, pageNum, count);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Sets a valid account in the Users set to Active and then mails its owner. Any status
        /// other than Active can be moved to Active, including Rejected and DeActivated. A second
        /// call on the same account throws ValidException.
        /// </summary>
        public async Task ActiveUser(Guid Id)
        {
            try
            {
                // Invalid accounts are treated the same as missing ones.
                var user = await context.Users.Where(e => e.Id == Id && e.IsValid).FirstOrDefaultAsync() ?? throw new NotFoundException("User Not Found");

                if (user.AccountStatus == AccountStatus.Active) throw new ValidException("User already activated");

                user.AccountStatus = AccountStatus.Active;

                // The status is saved before any mail work, so a failure while reading the
                // template or building the mail cannot undo the activation.
                await context.SaveChangesAsync();

                try
                {
                    // The path is WebRootPath followed directly by the template constant, with no
                    // separator added between them.
                    var reader = new StreamReader(hostingEnvironment.WebRootPath + Constants.ActiveAccountTemplatePath);
                    var userbody = await reader.ReadToEndAsync();
                    reader.Close();

                    // The template's {0} receives Code and {1} FullName. Any literal brace in the
                    // template must be doubled, or string.Format throws FormatException; the empty
                    // catch below absorbs it and no mail is sent.
                    userbody = string.Format(userbody, user.Code, user.FullName);

                    var mailRequest = new MailRequest
                    {
                        Body = userbody,
                        Subject = "Activated account",
                        ToEmails = new List<string> { user.Email }
                    };

                    // The send task is discarded rather than awaited. The method returns without
                    // waiting for delivery, and an error raised by the send is not seen here.
                    _ = mailService.SendEmailAsync(mailRequest);
                }
                catch (Exception)
                {
                }
            }
            catch (Exception)
            {
                throw;
            }

        }

        /// <summary>
        /// Moves an Active account to DeActivated. Any other status is left as it is, with no
        /// error, no save and no mail. A missing or invalid account throws NotFoundException.
        /// </summary>
        public async Task DeActiveUserAsync(Guid id)
        {
            try
            {
                UserModel? user = await context.Users.Where(e => e.Id == id && e.IsValid).FirstOrDefaultAsync() ?? throw new NotFoundException("User Not Found");

                // Only this case writes to the database.
                if (user.AccountStatus == AccountStatus.Active)
                {
                    user.AccountStatus = AccountStatus.DeActivated;
                    await context.SaveChangesAsync();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Sets a valid account to Rejected and mails the owner the given message. Any status other
        /// than Rejected can be moved, Active included; rejecting the same account twice throws
        /// ValidException.
        /// </summary>
        public async Task RejectUser(Guid Id, string Message)
        {
            try
            {
                UserModel user = await context.Users.Where(e => e.Id == Id && e.IsValid).FirstOrDefaultAsync() ?? throw new NotFoundException("User Not Found");

                if (user.AccountStatus == AccountStatus.Rejected) throw new ValidException("User already Rejected");

                user.AccountStatus = AccountStatus.Rejected;

                // Saved before the mail step, so a template or mail failure leaves the rejection
                // in place.
                await context.SaveChangesAsync();

                try
                {
                    // Built the same way as the activation template path, by plain concatenation
                    // onto WebRootPath.
                    var reader = new StreamReader(hostingEnvironment.WebRootPath + Constants.RejectAccountTemplatePath);
                    var userbody = await reader.ReadToEndAsync();
                    reader.Close();


                    // {0} is Code, {1} FullName and {2} the caller's Message. A message that
                    // contains braces is inserted as a value, so it does not disturb the
                    // formatting.
                    userbody = string.Format(userbody, user.Code, user.FullName, Message);

                    var mailRequest = new MailRequest
                    {
                        Body = userbody,
                        Subject = "Rejected account",
                        ToEmails = new List<string> { user.Email }
                    };

                    // Fire and forget, as in ActiveUser: the method does not wait for the mail or
                    // see its errors.
                    _ = mailService.SendEmailAsync(mailRequest);
                }
                catch (Exception)
                {
                }

            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Active users other than SuperAdmin whose first, middle or last name contains the search
        /// (an empty search matches all), paged with zero-based pageNum. The name is built from
        /// three parts joined by single spaces.
        /// </summary>
        public async Task<CommonResponseDto<IEnumerable<UserDto>>> GetAllUsers(string search, int pageSize, int pageNum)
        {
            try
            {
                // Filtering, paging and projection run as a single query; pageSize 10 and pageNum
                // 0 return the first ten matches. The name is joined in the projection, so an
                // empty middle name leaves two spaces between first and last name.
                var users = await context.Users.Where(e => e.IsValid && e.AccountStatus == AccountStatus.Active && e.UserType != UserType.SuperAdmin && (string.IsNullOrEmpty(search) || e.FirstName.Contains(search) || e.MiddleName.Contains(search) || e.LastName.Contains(search))).Skip(pageSize * pageNum).Take(pageSize).Select(e => new UserDto
                {
                    Id = e.Id,
                    Code = e.Code,
                    Name = e.FirstName + " " + e.MiddleName + " " + e.LastName
                }).ToListAsync();

                // The count repeats the filter written out inline. A change to the filter above
                // must be made here too, or the total will not match the pages.
                var count = await context.Users.Where(e => e.IsValid && e.AccountStatus == AccountStatus.Active && e.UserType != UserType.SuperAdmin && (string.IsNullOrEmpty(search) || e.FirstName.Contains(search) || e.MiddleName.Contains(search) || e.LastName.Contains(search))).CountAsync();

                return new CommonResponseDto<IEnumerable<UserDto>>(users, pageSize, pageNum, count);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Builds an .xlsx of every valid normal user that passes the same status, search and date
        /// filters as GetAllNormalUsers, newest first and without paging. Rows are read without
        /// change tracking, since nothing is saved.
        /// </summary>
        public async Task<(IFormFile, MemoryStream)> ExportNormalUsersToExcelAsync(string search, List<AccountStatus> accountStatuses, DateTime? from, DateTime? to)
        {
            try
            {
                // accountStatuses must be non-null; an empty list exports all statuses. Date
                // bounds are inclusive whole days.
                System.Linq.Expressions.Expression<Func<NormalUserModel, bool>>? where = e => e.IsValid && (!accountStatuses.Any() || accountStatuses.Contains(e.AccountStatus)) && (string.IsNullOrEmpty(search) || e.Code.Contains(search) || e.FirstName.Contains(search) || e.LastName.Contains(search) || e.MiddleName.Contains(search)) && (!from.HasValue || e.CreationDate.Date >= from.Value.Date) && (!to.HasValue || e.CreationDate.Date <= to.Value.Date);
                var users = await context.NormalUser.AsNoTracking().Where(where).OrderByDescending(c => c.CreationDate).ToListAsync();

                // The workbook is built in memory. The sheet gets a header row at index 0, and
                // data starts at index 1.
                var workbook = new XSSFWorkbook();
                var sheet = workbook.CreateSheet("Normal users");

                // One bold style is created once and shared by all header cells rather than one
                // per cell.
                var cellStyle = workbook.CreateCellStyle();
                var font = workbook.CreateFont();
                font.IsBold = true;
                cellStyle.SetFont(font);

                var headerRow = sheet.CreateRow(0);
                headerRow.CreateCell(0).SetCellValue("Document number");
                // Cells indexes the row's cell list by position. It matches the column here only
                // because the header cells are created in column order 0 to 3.
                headerRow.Cells[0].CellStyle = cellStyle;

                headerRow.CreateCell(1).SetCellValue("User name");
                headerRow.Cells[1].CellStyle = cellStyle;

                headerRow.CreateCell(2).SetCellValue("Create date");
                headerRow.Cells[2].CellStyle = cellStyle;

                headerRow.CreateCell(3).SetCellValue("Account status");
                headerRow.Cells[3].CellStyle = cellStyle;

                // Data rows start at 1 so the header row is not overwritten.
                var rowIndex = 1;

                foreach (var user in users)
                {
                    // columnIndex counts up one per cell so that the data columns line up with the
                    // four headers.
                    var columnIndex = 0;
                    var userRow = sheet.CreateRow(rowIndex);

                    userRow.CreateCell(columnIndex).SetCellValue(user.Code);
                    columnIndex++;

                    userRow.CreateCell(columnIndex).SetCellValue(user.FullName);
                    columnIndex++;

                    var dateCell = userRow.CreateCell(columnIndex);
                    // The date is written as text in the long date pattern of the current culture,
                    // not as a date value, so the sheet holds it as a string.
                    dateCell.SetCellValue(user.CreationDate.ToString("D"));
                    columnIndex++;

                    var statusCell = userRow.CreateCell(columnIndex);
                    // Each status maps to its enum name. A value outside the four arms has no
                    // match, and the switch expression then throws SwitchExpressionException.
                    var accountStatus = user.AccountStatus switch
                    {
                        AccountStatus.Active => AccountStatus.Active.ToString(),
                        AccountStatus.Inactive => AccountStatus.Inactive.ToString(),
                        AccountStatus.Rejected => AccountStatus.Rejected.ToString(),
                        AccountStatus.DeActivated => AccountStatus.DeActivated.ToString()
                    };
                    statusCell.SetCellValue(accountStatus);

                    rowIndex++;
                }

                // The workbook is written to one stream, then its bytes are copied into a new
                // stream that starts at position 0 and is the one the file reads from.
                var ms = new MemoryStream();
                workbook.Write(ms, false);
                var stream = new MemoryStream(ms.ToArray());

                var fileName = "List of normal users.xlsx";
                // FormFile reads the stream from offset 0 for its full length, with a null form
                // field name and a fixed file name. Headers is set before ContentType in the
                // initializer because ContentType is stored in Headers.
                IFormFile file = new FormFile(stream, 0, stream.Length, null, fileName)
                {
                    Headers = new HeaderDictionary(),
                    ContentType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"
                };

                // The stream is returned alongside the file because the file reads from it. It
                // must stay open until the file has been read, and the caller then disposes of it.
                return (file, stream);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Same export for companies, filtered as GetAllCompanies filters, newest first and
        /// unpaged, with six columns: code, company name, email, owner name, creation date and
        /// status.
        /// </summary>
        public async Task<(IFormFile, MemoryStream)> ExportCompaniesToExcelAsync(string search, List<AccountStatus> accountStatuses, DateTime? from, DateTime? to)
        {
            try
            {
                // Search here also matches company name and email. An empty status list exports
                // every status.
                System.Linq.Expressions.Expression<Func<CompanyModel, bool>>? where = e => e.IsValid && (!accountStatuses.Any() || accountStatuses.Contains(e.AccountStatus)) && (string.IsNullOrEmpty(search) || e.Code.Contains(search) || e.FirstName.Contains(search) || e.LastName.Contains(search) || e.MiddleName.Contains(search) || e.CompanyName.Contains(search) || e.Email.Contains(search)) && (!from.HasValue || e.CreationDate.Date >= from.Value.Date) && (!to.HasValue || e.CreationDate.Date <= to.Value.Date);
                var companies = await context.Company.AsNoTracking().Where(where).OrderByDescending(c => c.CreationDate).ToListAsync();

                var workbook = new XSSFWorkbook();
                var sheet = workbook.CreateSheet("Companies");

                var cellStyle = workbook.CreateCellStyle();
                var font = workbook.CreateFont();
                font.IsBold = true;
                cellStyle.SetFont(font);

                // Header cells are created in column order 0 to 5, so Cells[i] is the cell at
                // column i.
                var headerRow = sheet.CreateRow(0);
                headerRow.CreateCell(0).SetCellValue("Document number");
                headerRow.Cells[0].CellStyle = cellStyle;

                headerRow.CreateCell(1).SetCellValue("Company");
                headerRow.Cells[1].CellStyle = cellStyle;

                headerRow.CreateCell(2).SetCellValue("Email");
                headerRow.Cells[2].CellStyle = cellStyle;

                headerRow.CreateCell(3).SetCellValue("Owner name");
                headerRow.Cells[3].CellStyle = cellStyle;

                headerRow.CreateCell(4).SetCellValue("Create date");
                headerRow.Cells[4].CellStyle = cellStyle;

                headerRow.CreateCell(5).SetCellValue("Account status");
                headerRow.Cells[5].CellStyle = cellStyle;

                var rowIndex = 1;

                // Each company fills one row, starting at index 1, below the header.
                foreach (var company in companies)
                {
                    var columnIndex = 0;
                    var companyRow = sheet.CreateRow(rowIndex);

                    companyRow.CreateCell(columnIndex).SetCellValue(company.Code);
                    columnIndex++;

                    companyRow.CreateCell(columnIndex).SetCellValue(company.CompanyName);
                    columnIndex++;

                    companyRow.CreateCell(columnIndex).SetCellValue(company.Email);
                    columnIndex++;

                    // Owner name comes from FullName, the same property the OwnerName sort and the
                    // DTO's OwnerName field use.
                    companyRow.CreateCell(columnIndex).SetCellValue(company.FullName);
                    columnIndex++;

                    var dateCell = companyRow.CreateCell(columnIndex);
                    // Stored as long-date text in the current culture, as in the user export.
                    dateCell.SetCellValue(company.CreationDate.ToString("D"));
                    columnIndex++;

                    var statusCell = companyRow.CreateCell(columnIndex);
                    // Same status mapping as the user export; an unmatched status throws
                    // SwitchExpressionException.
                    var accountStatus = company.AccountStatus switch
                    {
                        AccountStatus.Active => AccountStatus.Active.ToString(),
                        AccountStatus.Inactive => AccountStatus.Inactive.ToString(),
                        AccountStatus.Rejected => AccountStatus.Rejected.ToString(),
                        AccountStatus.DeActivated => AccountStatus.DeActivated.ToString()
                    };
                    statusCell.SetCellValue(accountStatus);

                    rowIndex++;
                }

                var ms = new MemoryStream();
                workbook.Write(ms, false);

                // The copy starts at position 0, so the file reads the whole workbook from the
                // start.
                var stream = new MemoryStream(ms.ToArray());

                var fileName = "List of companies.xlsx";
                // Headers is assigned before ContentType because ContentType writes into Headers.
                IFormFile file = new FormFile(stream, 0, stream.Length, null, fileName)
                {
                    Headers = new HeaderDictionary(),
                    ContentType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"
                };

                // The caller owns the returned stream and must keep it open while the file is
                // being read.
                return (file, stream);
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
