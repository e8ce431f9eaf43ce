/*
 * Audit columns shared by most entities, and a counter row whose primary key is a KeyCode enum
 * value. That key is set in LCDbContext because the row has no Id.
 */
using ObroVo_SharedKernal.Enum;

namespace ObroVo_Database.Models.Base;

public abstract class BaseModel
{
    public Guid Id { get; set; }
    /// <summary>
    /// New rows start valid and carry a UTC creation time. DeleteDate and DateUpdated stay null
    /// until they are set.
    /// </summary>
    public bool IsValid { get; set; } = true;
    public DateTime CreateDate { get; set; } = DateTime.UtcNow;
    public DateTime? DeleteDate { get; set; }
    public DateTime? DateUpdated { get; set; }
    public Guid? ModifierId { get; set; }
}

public class KeyCodeModel
{
    public KeyCode Key { get; set; }
    public int Value { get; set; }
}
