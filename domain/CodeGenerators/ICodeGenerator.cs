using System.Threading.Tasks;

namespace Jalrinix.SparePartManagement.CodeGenerators;

public interface ICodeGenerator
{
    /// <summary>
    /// The next free spare-part code; callers hold a lock while they use it.
    /// </summary>
    Task<string> GenerateSparePartCodeAsync();
}
