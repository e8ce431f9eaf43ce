/*
 * A wallet entry holds its value and creation time, with the owning user nested as a UserDto.
 */
using ObroVo_DTO.Users;

namespace ObroVo_DTO.Wallet;

public class WalletDto
{
    public Guid Id { get; set; }
    public double Value { get; set; }
    public DateTime CreationDate { get; set; }
    public UserDto User { get; set; }
}
