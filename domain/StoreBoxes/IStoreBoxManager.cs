namespace Jalrinix.SparePartManagement.StoreBoxes;

public interface IStoreBoxManager
{
    /// <summary>
    /// The next free box code: prefix, number and suffix (StoreBoxCode* settings) joined by the separator.
    /// </summary>
    /// <param name="codePrefix">replaces the prefix of the settings when given</param>
    Task<string> GetNextCodeAsync(string? codePrefix);
}
