/*
 * Returns the model's levels as a read-only list.
 */
namespace ObteRo.Domain.Level;

public interface ILevelRepository
{
    IReadOnlyList<LevelEntity> GetLevels();
}
