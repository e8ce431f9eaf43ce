/*
 * Manages dashboard roles and employees through one Entity Framework context: each role carries a
 * fixed set of boolean area flags, and employees link to roles through an employee–role join
 * table. Writes that touch both the join table and its parent open an explicit transaction, change
 * the join rows first, then commit, or roll back and rethrow. Sign-in finds the employee by
 * normalised email, checks the reCAPTCHA answer and the password hash, and returns the employee
 * with roles and a signed one-day JWT built from configuration. Listing and Excel export use the
 * same search, active and role filter, and the current-user methods take the caller's id from the
 * NameIdentifier claim of the HTTP context.
 */
using ObroVo_DTO.CommonDto;
using ObroVo_DTO.Employee;
using ObroVo_DTO.Permission;
using ObroVo_Database.Models.Employee;
using ObroVo_Database.Models.Permission;
using ObroVo_Database.SQLConnection;
using PelmeLio.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
using Microsoft.IdentityModel.Tokens;
using PelmeLio.Util.KeyCodeUtil;
using ObroVo_SharedKernal.Enum;
using ObroVo_SharedKernal.Exceptions;
using ObroVo_SharedKernal.Resource;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Claims;
using System.Threading.Tasks;
using ObroVo_Services.ReCaptcha;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace PelmeLio.Permission;

/// <summary>
/// Keeps no state beyond the injected services. All reads and writes, including the explicit
/// transactions, go through the single context field.
/// </summary>
public class PermissionRepo : IPermissionRepo
{
    /// <summary>
    /// Shared by every method. The transactional methods open their transaction on its Database
    /// facade, and an EF Core context does not support overlapping operations, so calls on one
    /// instance must not run concurrently.
    /// </summary>
    private readonly LCDbContext context;
    private readonly IConfiguration configuration;
    private readonly IReCaptchaService reCaptchaService;
    private readonly IKeyCodeRepository keyCodeRepository;
    private readonly IHttpContextAccessor httpContextAccessor;
    /// <summary>
    /// Used only for the no-access message in GetEmployeeRoleAsync. Every other error text comes
    /// from employeeLocalizer.
    /// </summary>
    private readonly IStringLocalizer<SharedResource> sharedLocalizer;
    private readonly IAuthenticationRepository authenticationRepository;
    private readonly IStringLocalizer<EmployeeResource> employeeLocalizer;

    public PermissionRepo(LCDbContext context,
        IStringLocalizer<EmployeeResource> employeeLocalizer,
        IConfiguration configuration,
        IKeyCodeRepository keyCodeRepository,
        IHttpContextAccessor httpContextAccessor,
        IStringLocalizer<SharedResource> sharedLocalizer,
        IAuthenticationRepository authenticationRepository,
        IReCaptchaService reCaptchaService)
    {
        this.context = context;
        this.employeeLocalizer = employeeLocalizer;
        this.configuration = configuration;
        this.keyCodeRepository = keyCodeRepository;
        this.httpContextAccessor = httpContextAccessor;
        this.sharedLocalizer = sharedLocalizer;
        this.authenticationRepository = authenticationRepository;
        this.reCaptchaService = reCaptchaService;
    }

    /// <summary>
    /// Copies the name and every area flag from the form into a new role and saves at once. Id and
    /// IsValid are not set here.
    /// </summary>
    public async Task AddAsync(RoleFormDto roleFormDto)
    {
        await context.Role.AddAsync(new RoleModel
        {
            Name = roleFormDto.Name,
            HasLog = roleFormDto.HasLog,
            HasUser = roleFormDto.HasUser,
            HasPlan = roleFormDto.HasPlan,
            HasOrder = roleFormDto.HasOrder,
            HasProduct = roleFormDto.HasProduct,
            HasEmployee = roleFormDto.HasEmployee,
            HasCategory = roleFormDto.HasCategory,
            HasWaitingBoard = roleFormDto.HasWaitingBoard,
            HasBankTransaction = roleFormDto.HasBankTransaction,
        });

        await context.SaveChangesAsync();
    }

    public async Task UpdateAsync(RoleFormDto roleFormDto, Guid id)
    {
        // Only roles with IsValid set can be edited. A missing or invalid id throws
        // NotFoundException before any field changes.
        RoleModel roleModel = await context.Role.Where(r => r.IsValid && r.Id == id).FirstOrDefaultAsync()
            ?? throw new NotFoundException(employeeLocalizer[ErrorMessages.RoleNotFound]);

        roleModel.Name = roleFormDto.Name;
        roleModel.HasLog = roleFormDto.HasLog;
        roleModel.HasUser = roleFormDto.HasUser;
        roleModel.HasPlan = roleFormDto.HasPlan;
        roleModel.HasOrder = roleFormDto.HasOrder;
        roleModel.HasProduct = roleFormDto.HasProduct;
        roleModel.HasEmployee = roleFormDto.HasEmployee;
        roleModel.HasCategory = roleFormDto.HasCategory;
        roleModel.HasWaitingBoard = roleFormDto.HasWaitingBoard;
        roleModel.HasBankTransaction = roleFormDto.HasBankTransaction;

        await context.SaveChangesAsync();
    }

    /// <summary>
    /// Deletes the role row outright, together with its employee links, instead of clearing
    /// IsValid. An unknown id deletes nothing and does not throw.
    /// </summary>
    public async Task RemoveAsync(Guid id)
    {
        await context.Database.BeginTransactionAsync();

        try
        {
            // The join rows go first, so no link still points at the role when the role row is
            // deleted. ExecuteDeleteAsync runs straight against the database and does not wait for
            // SaveChanges.
            await context.EmployeeRole.Where(er => er.RoleId == id)
                .ExecuteDeleteAsync();

            await context.Role.Where(r => r.Id == id)
                .ExecuteDeleteAsync();

            // The bulk deletes are not tracked changes. The commit below is what makes both of
            // them permanent.
            await context.SaveChangesAsync();
            await context.Database.CommitTransactionAsync();
        }
        catch (Exception e)
        {
            // Rolling back undoes the link delete if the role delete fails, then the original
            // exception is rethrown unchanged.
            await context.Database.RollbackTransactionAsync();
            throw;
        }
    }

    /// <summary>
    /// Replaces an employee's role set wholesale: every existing link is deleted and one link is
    /// added per given id. An empty list leaves the employee with no roles. Neither the employee
    /// nor the role ids are checked for existence here.
    /// </summary>
    public async Task ChangeEmployeeRoleAsync(Guid empId, List<Guid> roleIds)
    {
        await context.Database.BeginTransactionAsync();

        try
        {
            await context.EmployeeRole.Where(er => er.EmployeeId == empId)
                .ExecuteDeleteAsync();

            // Select is lazy, so AddRangeAsync enumerates it once to create the link entities. The
            // save below inserts them inside the same transaction as the bulk delete.
            await context.EmployeeRole.AddRangeAsync(roleIds.Select(rId =>
            {
                return new EmployeeRoleModel
                {
                    RoleId = rId,
                    EmployeeId = empId
                };
            }));
            await context.SaveChangesAsync();
            await context.Database.CommitTransactionAsync();
        }
        catch (Exception e)
        {
            await context.Database.RollbackTransactionAsync();
            throw;
        }
    }

    /// <summary>
    /// Order matters: an unknown email fails with NotFoundException before the captcha is verified,
    /// a failed captcha fails before the password is checked, and a token is built only after both
    /// pass.
    /// </summary>
    public async Task<EmployeeDto> SignInIntoDashboardAsync(string email, string password, string reCaptchaResponse)
    {
        try
        {
            EmployeeModel employeeModel = await context.Employee.Where(e => e.Email == email.Trim().ToLower()).Include(e => e.EmployeeRoles).ThenInclude(r => r.Role)
                .FirstOrDefaultAsync() ?? throw new NotFoundException(employeeLocalizer[ErrorMessages.EmployeeNotFound]);

            bool isVerified = await reCaptchaService.VerifyAsync(reCaptchaResponse);

            if (!isVerified)
            {
                throw new ValidException(employeeLocalizer[ErrorMessages.VerifyRecaptchFailed]);
            }

            // Only Failed is rejected, so both Success and SuccessRehashNeeded let the employee
            // in.
            PasswordVerificationResult result = CheckPassword(password, employeeModel.HashPassword, out string newHash);

            if (result == PasswordVerificationResult.Failed)
            {
                throw new ValidException(employeeLocalizer[ErrorMessages.WrongEmailOrPassword]);
            }

            // Three claims: the employee id, a fresh random token id, and the role "SuperAdmin"
            // for admins or "Employee" otherwise. The list capacity of 3 matches that count.
            List<Claim> claims = new(3) { new Claim(ClaimTypes.NameIdentifier, employeeModel.Id.ToString()), new Claim(JwtRegisteredClaimNames.Jti, Guid.NewGuid().ToString()), new Claim(ClaimTypes.Role, !employeeModel.IsAdmin ? "Employee" : "SuperAdmin") };
            JwtSecurityToken authToken = GetToken(claims);

            // The token string is prefixed with "Bearer " so it can be used as an Authorization
            // header value as is. ExpireDate is the token's UTC expiry, one day after GetToken
            // ran.
            return new EmployeeDto
            {
                Id = employeeModel.Id,
                Code = employeeModel.Code,
                Email = employeeModel.Email,
                LastName = employeeModel.LastName,
                IsActive = employeeModel.IsActive,
                UserType = !employeeModel.IsAdmin ? UserType.Employee : UserType.Admin,
                Roles = employeeModel.EmployeeRoles.Select(er => new RoleDto
                {
                    Id = er.RoleId,
                    Name = er.Role.Name,
                    HasLog = er.Role.HasLog,
                    HasUser = er.Role.HasUser,
                    HasPlan = er.Role.HasPlan,
                    HasOrder = er.Role.HasOrder,
                    HasProduct = er.Role.HasProduct,
                    HasCategory = er.Role.HasCategory,
                    HasEmployee = er.Role.HasEmployee,
                    HasWaitingBoard = er.Role.HasWaitingBoard,
                    HasBankTransaction = er.Role.HasBankTransaction,
                }).ToList(),
                Token = new TokenDto
                {
                    ExpireDate = authToken.ValidTo,
                    Token = "Bearer " + new JwtSecurityTokenHandler().WriteToken(authToken)
                },
                FirstName = employeeModel.FirstName,
                MiddleName = employeeModel.MiddleName,
                PhoneNumber = employeeModel.PhoneNumber
            };
        }
        catch (Exception ex)
        {
            // A bare throw keeps the original stack trace.
            throw;
        }
    }

    /// <summary>
    /// Returns valid roles whose name contains search. A null or empty search returns every valid
    /// role. The filter and projection run in the database, so how Contains treats letter case
    /// follows the database collation.
    /// </summary>
    public async Task<CommonResponseDto<List<RoleDto>>> GetAllAsync(string search)
    {
        return new CommonResponseDto<List<RoleDto>>(await context.Role.Where(r => r.IsValid && (string.IsNullOrEmpty(search) || r.Name.Contains(search))).Select(r => new RoleDto
        {
            Id = r.Id,
            Name = r.Name,
            HasLog = r.HasLog,
            HasUser = r.HasUser,
            HasPlan = r.HasPlan,
            HasOrder = r.HasOrder,
            HasProduct = r.HasProduct,
            HasEmployee = r.HasEmployee,
            HasCategory = r.HasCategory,
            HasWaitingBoard = r.HasWaitingBoard,
            HasBankTransaction = r.HasBankTransaction,
        }).ToListAsync());
    }

    /// <summary>
    /// Matches on id alone, without the IsValid condition used in GetAllAsync. An unknown id throws
    /// NotFoundException while the constructor argument is evaluated, before any response is built.
    /// </summary>
    public async Task<CommonResponseDto<RoleDto>> GetAsync(Guid id)
    {
        return new CommonResponseDto<RoleDto>(await context.Role.Where(r => r.Id == id).Select(r => new RoleDto
        {
            Id = r.Id,
            Name = r.Name,
            HasLog = r.HasLog,
            HasUser = r.HasUser,
            HasPlan = r.HasPlan,
            HasOrder = r.HasOrder,
            HasProduct = r.HasProduct,
            HasCategory = r.HasCategory,
            HasEmployee = r.HasEmployee,
            HasWaitingBoard = r.HasWaitingBoard,
            HasBankTransaction = r.HasBankTransaction,
        }).FirstOrDefaultAsync() ?? throw new NotFoundException(employeeLocalizer[ErrorMessages.RoleNotFound]));
    }

    /// <summary>
    /// With an explicit empId it returns that employee's roles. Without one it uses the caller's
    /// NameIdentifier claim, which SignInIntoDashboardAsync sets to the employee id.
    /// </summary>
    public async Task<CommonResponseDto<List<RoleDto>>> GetEmployeeRoleAsync(Guid? empId = null)
    {
        string callerId = string.Empty;

        if (!empId.HasValue)
            callerId = httpContextAccessor.HttpContext.User.Claims.Where(c => c.Type == ClaimTypes.NameIdentifier).Select(c => c.Value).FirstOrDefault();

        // Both conditions are needed because callerId stays empty whenever empId is given. Only a
        // missing argument together with a missing claim is an access error.
        if (string.IsNullOrEmpty(callerId) && !empId.HasValue)
        {
            throw new AccessViolationException(sharedLocalizer[ErrorMessages.NoAccess]);
        }

        // Guid.Parse throws FormatException if the claim value is not a GUID.
        empId ??= Guid.Parse(callerId);

        // Roles are read through the join table, so an employee with no links gets an empty list,
        // not an error.
        return new CommonResponseDto<List<RoleDto>>(await context.EmployeeRole.Where(er => er.EmployeeId == empId).Select(r => new RoleDto
        {
            Id = r.Role.Id,
            Name = r.Role.Name,
            HasLog = r.Role.HasLog,
            HasUser = r.Role.HasUser,
            HasPlan = r.Role.HasPlan,
            HasOrder = r.Role.HasOrder,
            HasProduct = r.Role.HasProduct,
            HasEmployee = r.Role.HasEmployee,
            HasCategory = r.Role.HasCategory,
            HasWaitingBoard = r.Role.HasWaitingBoard,
            HasBankTransaction = r.Role.HasBankTransaction,
        }).ToListAsync());
    }

    public async Task AddEmployeeAsync(EmployeeFormDto employeeFormDto)
    {
        await context.Database.BeginTransactionAsync();

        try
        {
            // The duplicate check uses the same trimmed, lowercased form that is stored below. It
            // does not filter on IsValid, so any existing row with that email blocks the insert.
            IQueryable<EmployeeModel> sameEmailEmployees = context.Employee.Where(e => e.Email == employeeFormDto.Email.Trim().ToLower());
            if (await sameEmailEmployees.FirstOrDefaultAsync() != null)
            {
                throw new ValidException(employeeLocalizer[ErrorMessages.EmployeeAlreadyExit]);
            }

            // At least one role id is required. A null RoleIds makes Any throw
            // ArgumentNullException instead of producing this message.
            if (!employeeFormDto.RoleIds.Any())
            {
                throw new ValidException(employeeLocalizer[ErrorMessages.RoleRequired]);
            }

            // Produces a salted hash, so the same password gives a different string on every call.
            // Only CheckPassword can compare it.
            string hashPassword = HashPassword(employeeFormDto.Password);

            // Numbering continues from the highest IncrementNumber among valid employees, and with
            // none the next number is 1. The AnyAsync check avoids MaxAsync on an empty set, which
            // throws for a non-nullable int.
            int maxValue = 0;

            if (await context.Employee.Where(p => p.IsValid).AnyAsync())
            {
                maxValue = await context.Employee.Where(p => p.IsValid)
                                 .MaxAsync(p => p.IncrementNumber);
            }

            // Code is "E00" followed by the unpadded number. For example, a max of 41 gives
            // IncrementNumber 42 and Code "E0042", 7 gives "E007", and 123 gives "E00123".
            EmployeeModel employee = new()
            {
                IsActive = true,
                Code = "E00" + (maxValue + 1),
                IncrementNumber = maxValue + 1,
                HashPassword = hashPassword,
                LastName = employeeFormDto.LastName,
                FirstName = employeeFormDto.FirstName,
                MiddleName = employeeFormDto.MiddleName,
                PhoneNumber = employeeFormDto.PhoneNumber,
                Email = employeeFormDto.Email.Trim().ToLower()
            };
            await context.Employee.AddAsync(employee);
            // Saving here inserts the employee row before the link rows that reference it.
            // employee.Id is then read for each link.
            await context.SaveChangesAsync();

            await context.EmployeeRole.AddRangeAsync(employeeFormDto.RoleIds.Select(rId =>
            {
                return new EmployeeRoleModel
                {
                    RoleId = rId,
                    EmployeeId = employee.Id
                };
            }));
            await context.SaveChangesAsync();
            await context.Database.CommitTransactionAsync();
        }
        catch (Exception e)
        {
            // Rolling back removes the already-saved employee row if adding the links fails.
            await context.Database.RollbackTransactionAsync();
            throw;
        }
    }

    /// <summary>
    /// Password, Code and IncrementNumber are left unchanged. Only the profile fields, the active
    /// flag and the role links are rewritten.
    /// </summary>
    public async Task UpdateEmployeeAsync(EmployeeFormDto employeeFormDto)
    {
        await context.Database.BeginTransactionAsync();

        try
        {
            // The employee is loaded with its current links so they can be removed through the
            // change tracker. There is no IsValid filter.
            EmployeeModel employeeModel = await context.Employee.Where(e => e.Id == employeeFormDto.Id).Include(e => e.EmployeeRoles).FirstOrDefaultAsync()
                ?? throw new NotFoundException(employeeLocalizer[ErrorMessages.EmployeeNotFound]);

            // The email is normalised as in AddEmployeeAsync, but it is not checked against other
            // employees here.
            employeeModel.Email = employeeFormDto.Email.Trim().ToLower();
            employeeModel.IsActive = employeeFormDto.IsActive;
            employeeModel.LastName = employeeFormDto.LastName;
            employeeModel.FirstName = employeeFormDto.FirstName;
            employeeModel.MiddleName = employeeFormDto.MiddleName;
            employeeModel.PhoneNumber = employeeFormDto.PhoneNumber;

            // Remove old Roles
            context.EmployeeRole.RemoveRange(employeeModel.EmployeeRoles);

            // Insert new Roles
            await context.EmployeeRole.AddRangeAsync(employeeFormDto.RoleIds.Select(rId =>
            {
                return new EmployeeRoleModel
                {
                    RoleId = rId,
                    EmployeeId = employeeModel.Id
                };
            }));
            // One save applies the field changes, the link removals and the link inserts together.
            // An empty RoleIds leaves the employee with no roles.
            await context.SaveChangesAsync();
            await context.Database.CommitTransactionAsync();
        }
        catch (Exception e)
        {
            await context.Database.RollbackTransactionAsync();
            throw;
        }
    }

    /// <summary>
    /// Hard-deletes the employee and their role links in one transaction, links first so no link
    /// outlives its employee. An unknown id deletes nothing and does not throw.
    /// </summary>
    public async Task RemoveEmployeeAsync(Guid employeeId)
    {
        await context.Database.BeginTransactionAsync();

        try
        {
            await context.EmployeeRole.Where(er => er.EmployeeId == employeeId)
                .ExecuteDeleteAsync();

            await context.Employee.Where(e => e.Id == employeeId)
                .ExecuteDeleteAsync();

            await context.SaveChangesAsync();
            await context.Database.CommitTransactionAsync();
        }
        catch (Exception e)
        {
            await context.Database.RollbackTransactionAsync();
            throw;
        }
    }

    public async Task<CommonResponseDto<List<EmployeeDto>>> GetAllEmployeeAsync(int pageSize, int pageNum,
        EmployeeSort? employeeSort, bool? isAsc, string search, bool? isActive, List<Guid> roleIds)
    {
        try
        {
            // Excludes admins and invalid rows. search matches any of six text columns, a null
            // isActive keeps both states, and an empty roleIds means any roles. Otherwise an
            // employee matches if it holds at least one listed role. roleIds must not be null. The
            // filter is kept as an expression so the page query and the count can both run it in
            // the database.
            Expression<Func<EmployeeModel, bool>> filter = e => e.IsValid &&
                                        (string.IsNullOrEmpty(search) || e.FirstName.Contains(search) || e.LastName.Contains(search)
                                            || e.MiddleName.Contains(search) || e.Code.Contains(search) || e.Email.Contains(search)
                                            || e.PhoneNumber.Contains(search))
                                        && (!isActive.HasValue || e.IsActive == isActive) && !e.IsAdmin
                                        && (!roleIds.Any() || e.EmployeeRoles.Any(er => roleIds.Contains(er.RoleId)));

            IQueryable<EmployeeModel> employeesQuery = context.Employee.Where(filter);

            // When a sort is given without isAsc, it runs descending. With no sort, or an unknown
            // one, the newest employees come first.
            if (employeeSort.HasValue)
            {
                // The IsActive sort puts inactive before active when ascending.
                employeesQuery = employeeSort switch
                {
                    EmployeeSort.Name => isAsc == true ? employeesQuery.OrderBy(e => e.FirstName) : employeesQuery.OrderByDescending(e => e.FirstName),
                    EmployeeSort.Code => isAsc == true ? employeesQuery.OrderBy(e => e.Code) : employeesQuery.OrderByDescending(e => e.Code),
                    EmployeeSort.PhoneNumber => isAsc == true ? employeesQuery.OrderBy(e => e.PhoneNumber) : employeesQuery.OrderByDescending(e => e.PhoneNumber),
                    EmployeeSort.IsActive => isAsc == true ? employeesQuery.OrderBy(e => e.IsActive) : employeesQuery.OrderByDescending(e => e.IsActive),
                    _ => employeesQuery.OrderByDescending(e => e.CreateDate)
                };
            }
            else { employeesQuery = employeesQuery.OrderByDescending(e => e.CreateDate); }
            // pageNum is zero-based. For example, pageSize 20 and pageNum 2 skip 40 rows and
            // return rows 41 to 60 of the sorted set. UserType is not set in this projection.
            List<EmployeeDto> employeesDto = await employeesQuery.Skip(pageSize * pageNum).Take(pageSize)
                .Select(e => new EmployeeDto
                {
                    Id = e.Id,
                    Code = e.Code,
                    Email = e.Email,
                    IsActive = e.IsActive,
                    LastName = e.LastName,
                    FirstName = e.FirstName,
                    MiddleName = e.MiddleName,
                    PhoneNumber = e.PhoneNumber,
                    Roles = e.EmployeeRoles.Select(er => new RoleDto
                    {
                        Id = er.RoleId,
                        Name = er.Role.Name,
                        HasLog = er.Role.HasLog,
                        HasUser = er.Role.HasUser,
                        HasPlan = er.Role.HasPlan,
                        HasOrder = er.Role.HasOrder,
                        HasProduct = er.Role.HasProduct,
                        HasEmployee = er.Role.HasEmployee,
                        HasCategory = er.Role.HasCategory,
                        HasWaitingBoard = er.Role.HasWaitingBoard,
                        HasBankTransaction = er.Role.HasBankTransaction,
                    }).ToList()
                })
                .ToListAsync();

            // The count reruns the same filter without paging or ordering, giving the total number
            // of matches for the pager.
            int count = await context.Employee.Where(filter)
                .CountAsync();

            return new CommonResponseDto<List<EmployeeDto>>(employeesDto, pageSize, pageNum, count);
        }
        catch (Exception ex)
        {
            throw;
        }
    }

    /// <summary>
    /// Matches on id alone, with no IsValid or admin filter. An unknown id yields a response
    /// wrapping null rather than an exception, unlike GetAsync for roles.
    /// </summary>
    public async Task<CommonResponseDto<EmployeeDto>> GetEmployeeAsync(Guid id)
    {
        try
        {
            return new CommonResponseDto<EmployeeDto>(await context.Employee.Where(e => e.Id == id)
                .Select(e => new EmployeeDto
                {
                    Id = e.Id,
                    Code = e.Code,
                    Email = e.Email,
                    IsActive = e.IsActive,
                    LastName = e.LastName,
                    FirstName = e.FirstName,
                    MiddleName = e.MiddleName,
                    PhoneNumber = e.PhoneNumber,
                    Roles = e.EmployeeRoles.Select(er => new RoleDto
                    {
                        Id = er.RoleId,
                        Name = er.Role.Name,
                        HasLog = er.Role.HasLog,
                        HasUser = er.Role.HasUser,
                        HasPlan = er.Role.HasPlan,
                        HasOrder = er.Role.HasOrder,
                        HasProduct = er.Role.HasProduct,
                        HasEmployee = er.Role.HasEmployee,
                        HasCategory = er.Role.HasCategory,
                        HasWaitingBoard = er.Role.HasWaitingBoard,
                        HasBankTransaction = er.Role.HasBankTransaction,
                    }).ToList()
                })
                .FirstOrDefaultAsync());
        }
        catch (Exception ex)
        {
            throw;
        }
    }

    public async Task<EmployeeDto> GetCurrentUserInfoAsync()
    {
        try
        {

            // An unauthenticated request throws UnauthorizedAccessException before any claim is
            // read.
            if (!httpContextAccessor.HttpContext.User.Identity.IsAuthenticated)
            {
                throw new UnauthorizedAccessException();
            }

            // The NameIdentifier claim holds the employee id written into the token at sign-in.
            // Guid.Parse throws if the claim is absent or not a GUID.
            Guid userId = Guid.Parse(httpContextAccessor.HttpContext.User.Claims.Where(c => c.Type == ClaimTypes.NameIdentifier).Select(c => c.Value).FirstOrDefault());

            // The filtered Include loads only links with IsValid set, then each link's role.
            EmployeeModel employeeModel = await context.Employee.Where(e => e.Id == userId).Include(e => e.EmployeeRoles.Where(er => er.IsValid)).ThenInclude(er => er.Role)
                .FirstOrDefaultAsync();

            return new EmployeeDto
            {
                Id = employeeModel.Id,
                Code = employeeModel.Code,
                Email = employeeModel.Email,
                LastName = employeeModel.LastName,
                FirstName = employeeModel.FirstName,
                MiddleName = employeeModel.MiddleName,
                PhoneNumber = employeeModel.PhoneNumber,
                UserType = !employeeModel.IsAdmin ? UserType.Employee : UserType.Admin,
                Roles = employeeModel.EmployeeRoles.Select(er => new RoleDto
                {
                    Id = er.RoleId,
                    Name = er.Role.Name,
                    HasLog = er.Role.HasLog,
                    HasPlan = er.Role.HasPlan,
                    HasUser = er.Role.HasUser,
                    HasOrder = er.Role.HasOrder,
                    HasProduct = er.Role.HasProduct,
                    HasCategory = er.Role.HasCategory,
                    HasEmployee = er.Role.HasEmployee,
                    HasWaitingBoard = er.Role.HasWaitingBoard,
                    HasBankTransaction = er.Role.HasBankTransaction,
                }).ToList()
            };
        }
        catch (Exception ex)
        {
            throw;
        }
    }

    /// <summary>
    /// Identity's PasswordHasher takes a user argument that is not needed here, so null is passed.
    /// The result embeds its own salt and format marker.
    /// </summary>
    private static string HashPassword(string password)
    {
        PasswordHasher<object> hasher = new();
        return hasher.HashPassword(null, password);
    }

    /// <summary>
    /// Maps the verification result to the hash worth keeping: a fresh hash when the stored format
    /// needs upgrading, the stored hash on plain success, and null on failure. The result itself is
    /// returned unchanged in every case.
    /// </summary>
    private static PasswordVerificationResult CheckPassword(string password, string hash, out string newHash)
    {
        PasswordHasher<object> hasher = new();
        PasswordVerificationResult result = hasher.VerifyHashedPassword(null, hash, password);

        if (result == PasswordVerificationResult.SuccessRehashNeeded)
        {
            newHash = HashPassword(password);
            return result;
        }
        else if (result == PasswordVerificationResult.Success)
        {
            newHash = hash;
        }
        else
        {
            newHash = null;
        }

        return result;
    }

    private JwtSecurityToken GetToken(IEnumerable<Claim> authClaims)
    {
        // Signs with HMAC-SHA256 using the UTF-8 bytes of JwtConfig:secret. A missing setting
        // makes GetBytes throw ArgumentNullException.
        SigningCredentials signingCredentials = new(new SymmetricSecurityKey(System.Text.Encoding.UTF8.GetBytes(configuration["JwtConfig:secret"])), SecurityAlgorithms.HmacSha256);

        // Issuer and audience come from configuration. Tokens expire one day after creation,
        // measured in UTC.
        return new JwtSecurityToken(issuer: configuration["JwtConfig:validIssuer"], audience: configuration["JwtConfig:validAudience"],
        claims: authClaims, expires: DateTime.UtcNow.AddDays(1), signingCredentials: signingCredentials);
    }

    public async Task<bool> CheckIfEmployeeActiveAsync(Guid empId)
    {
        // True only for a valid, active employee with this id. An unknown id gives false.
        return await context.Employee.Where(u => u.IsValid && u.Id == empId && u.IsActive).AnyAsync();
    }

    public async Task<(IFormFile?, MemoryStream)> ExportEmployeeToExcelAsync(string search, bool? isActive, List<Guid> roleIds)
    {
        try
        {
            // The same filter as GetAllEmployeeAsync except that admins are not excluded. Every
            // match is exported, with no paging.
            Expression<Func<EmployeeModel, bool>> filter = e => e.IsValid &&
                                        (string.IsNullOrEmpty(search) || e.FirstName.Contains(search) || e.LastName.Contains(search)
                                            || e.MiddleName.Contains(search) || e.Code.Contains(search) || e.Email.Contains(search)
                                            || e.PhoneNumber.Contains(search))
                                        && (!isActive.HasValue || e.IsActive == isActive)
                                        && (!roleIds.Any() || e.EmployeeRoles.Any(er => roleIds.Contains(er.RoleId)));

            // All matches are loaded untracked with their roles, newest first.
            List<EmployeeModel> employees = await context.Employee.Where(filter).Include(e => e.EmployeeRoles).ThenInclude(er => er.Role).OrderByDescending(c => c.CreateDate).AsNoTracking().ToListAsync();

            // XSSFWorkbook writes the .xlsx format, which matches the content type set on the
            // returned file.
            IWorkbook workbook = new XSSFWorkbook();
            ISheet excelSheet = workbook.CreateSheet("Employees");

            // Define a cell style for header text
            ICellStyle headerCellStyle = workbook.CreateCellStyle();
            IFont headerFont = workbook.CreateFont();
            // Only the header row uses this bold style. Data cells keep the default style.
            headerFont.IsBold = true;
            headerCellStyle.SetFont(headerFont);

            // Create common header for rows
            IRow headerRow = excelSheet.CreateRow(0);
            headerRow.CreateCell(0)?.SetCellValue("Document number");
            // Cells[0] is the cell just created, because each header cell is added in column
            // order. The same holds for indexes 1 to 4 below.
            headerRow.Cells[0].CellStyle = headerCellStyle;

            headerRow.CreateCell(1)?.SetCellValue("Name");
            headerRow.Cells[1].CellStyle = headerCellStyle;

            headerRow.CreateCell(2)?.SetCellValue("Email address");
            headerRow.Cells[2].CellStyle = headerCellStyle;

            headerRow.CreateCell(3)?.SetCellValue("Phone number");
            headerRow.Cells[3].CellStyle = headerCellStyle;

            headerRow.CreateCell(4)?.SetCellValue("Roles");
            headerRow.Cells[4].CellStyle = headerCellStyle;

            // Create Excel content
            int rowIndex = 1;

            // One row per employee, starting at row 1 under the header. The columns follow the
            // header order: code, full name, email, phone, and role names joined by ", ".
            foreach (EmployeeModel employee in employees)
            {
                int cellNumber = 0;
                IRow employeeRow = excelSheet.CreateRow(rowIndex);

                employeeRow.CreateCell(cellNumber)?.SetCellValue(employee.Code);
                cellNumber++;
                employeeRow.CreateCell(cellNumber)?.SetCellValue(employee.FullName);
                cellNumber++;
                employeeRow.CreateCell(cellNumber)?.SetCellValue(employee.Email);
                cellNumber++;
                employeeRow.CreateCell(cellNumber)?.SetCellValue(employee.PhoneNumber);
                cellNumber++;
                List<string> roles = employee.EmployeeRoles.Select(er => er.Role.Name).ToList();
                employeeRow.CreateCell(cellNumber)?.SetCellValue(string.Join(", ", roles));
                rowIndex++;
            }
            MemoryStream memoryStream = new();
            // Writing with false closes memoryStream. That is why its bytes are copied with
            // ToArray into a fresh open stream positioned at 0.
            workbook.Write(memoryStream, false);

            MemoryStream fileStream = new(memoryStream.ToArray());

            string filename = "List of employees.xlsx";
            // The form field name is null. The caller supplies any other download name.
            IFormFile file = new FormFile(fileStream, 0, fileStream.Length, null, filename)
            {
                Headers = new HeaderDictionary(),
                ContentType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"
            };

            return (file, fileStream);
        }
        catch (Exception)
        {
            throw;
        }
    }
}
