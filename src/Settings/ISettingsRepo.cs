/*
 * Declares one read, statistics wrapped in CommonResponseDto, which takes no parameters.
 */
using ObroVo_DTO.CommonDto;
using ObroVo_DTO.Settings;

namespace PelmeLio.Settings;

public interface ISettingsRepo
{
    Task<CommonResponseDto<StatisticsDto>> GetStatisticsAsync();
}
