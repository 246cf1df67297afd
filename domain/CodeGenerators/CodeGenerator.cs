/*
 * Computes the next spare-part code from the product table. With soft-delete filtering switched
 * off, it selects the greatest code that starts with the prefix and has exactly ten characters,
 * parses the part after the prefix and returns that number plus one, padded back to eight digits.
 */
using System.Linq;
using System.Threading.Tasks;
using Jalrinix.SparePartManagement.Products;
using Volo.Abp;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;

namespace Jalrinix.SparePartManagement.CodeGenerators;

/// <summary>
/// Spare-part codes are "BJ" and an eight-digit number, one above the highest in use (deleted products included).
/// </summary>
public class CodeGenerator : ICodeGenerator, ITransientDependency
{
    public const string SparePartCodePrefix = "BJ";
    public const int SparePartCodeDigits = 8;

    private readonly IProductRepository _productRepository;
    private readonly IDataFilter _dataFilter;

    public CodeGenerator(IProductRepository productRepository, IDataFilter dataFilter)
    {
        _productRepository = productRepository;
        _dataFilter = dataFilter;
    }

    public virtual async Task<string> GenerateSparePartCodeAsync()
    {
        // The using block switches the filter back on when it ends, on an exception as well.
        using (_dataFilter.Disable<ISoftDelete>())
        {
            // Only codes of exactly this length count, so text order matches number order:
            // BJ00000099 sorts below BJ00000100.
            var length = SparePartCodePrefix.Length + SparePartCodeDigits;
            var last = (await _productRepository.GetQueryableAsync())
                .Where(x => x.ProductCode.StartsWith(SparePartCodePrefix) && x.ProductCode.Length == length)
                .OrderByDescending(x => x.ProductCode)
                .Select(x => x.ProductCode)
                .FirstOrDefault();
            // Example: last BJ00000041 gives 41 and returns BJ00000042; with no matching code,
            // last is null, the parse fails, number stays 0 and the result is BJ00000001.
            long.TryParse(last?.Substring(SparePartCodePrefix.Length), out var number);
            return SparePartCodePrefix + (number + 1).ToString().PadLeft(SparePartCodeDigits, '0');
        }
    }
}
