/*
 * Reads and writes one int value keyed by the KeyCode enum.
 */
using ObroVo_SharedKernal.Enum;

namespace PelmeLio.Util.KeyCodeUtil;

public interface IKeyCodeRepository
{
    Task<int> GetValueAsync(KeyCode keyCode);
    Task UpdateValueAsync(KeyCode keyCode, int newValue);
}
