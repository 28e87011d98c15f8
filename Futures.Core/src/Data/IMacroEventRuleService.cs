/*
 * Declares create, read, update, delete and active-toggle operations on macro event rules keyed by
 * a long id.
 */
using Futures.Core.Models;

namespace Futures.Core.Data;

public interface IMacroEventRuleService
{
    Task<List<MacroEventRuleEntity>> GetAllAsync();
    Task<List<MacroEventRuleEntity>> GetActiveAsync();
    /// <summary>
    /// The result is nullable, so callers must check it.
    /// </summary>
    Task<MacroEventRuleEntity?> GetByIdAsync(long id);
    Task<long> CreateAsync(MacroEventRuleEntity rule);
    Task UpdateAsync(MacroEventRuleEntity rule);
    Task ToggleActiveAsync(long id);
    Task DeleteAsync(long id);
}
