/*
 * Declares two groups of operations. The first manages roles and their assignment to employees.
 * The second manages employees, including dashboard sign-in, active checks, current-user info and
 * Excel export. The two groups meet in ChangeEmployeeRoleAsync and in the roleIds filters.
 */
using ObroVo_DTO.CommonDto;
using ObroVo_DTO.Employee;
using ObroVo_DTO.Permission;
using ObroVo_SharedKernal.Enum;
using Microsoft.AspNetCore.Http;

namespace PelmeLio.Permission;

public interface IPermissionRepo
{
    //Role
    Task AddAsync(RoleFormDto roleFormDto);
    Task UpdateAsync(RoleFormDto roleFormDto, Guid id);
    Task RemoveAsync(Guid id);
    /// <summary>
    /// Takes the full list of role ids for one employee in a single call.
    /// </summary>
    Task ChangeEmployeeRoleAsync(Guid empId, List<Guid> roleIds);
    Task<CommonResponseDto<List<RoleDto>>> GetAllAsync(string search);
    Task<CommonResponseDto<RoleDto>> GetAsync(Guid id);
    /// <summary>
    /// empId defaults to null, so the call can be made without naming an employee.
    /// </summary>
    Task<CommonResponseDto<List<RoleDto>>> GetEmployeeRoleAsync(Guid? empId = null);
    //Employee

    Task AddEmployeeAsync(EmployeeFormDto employeeFormDto);
    Task UpdateEmployeeAsync(EmployeeFormDto employeeFormDto);
    Task RemoveEmployeeAsync(Guid employeeId);
    Task<CommonResponseDto<List<EmployeeDto>>> GetAllEmployeeAsync(int pageSize, int pageNum, EmployeeSort? employeeSort, 
        bool? isAsc, string? search, bool? isActive, List<Guid>? roleIds);
    Task<CommonResponseDto<EmployeeDto>> GetEmployeeAsync(Guid id);
    /// <summary>
    /// Dashboard sign-in takes a reCAPTCHA response string alongside the credentials and returns
    /// EmployeeDto directly, without a CommonResponseDto wrapper.
    /// </summary>
    Task<EmployeeDto> SignInIntoDashboardAsync(string email, string password, string reCaptchaResponse);
    Task<bool> CheckIfEmployeeActiveAsync(Guid empId);
    Task<EmployeeDto> GetCurrentUserInfoAsync();
    Task<(IFormFile file, MemoryStream stream)> ExportEmployeeToExcelAsync(string? search, bool? isActive,
        List<Guid>? roleIds);
}
