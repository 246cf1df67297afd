// Stands in for Jalrinix.AbpExtensions (the maker's helpers over ABP): enum descriptions, extra values, repository reads, file results, EPPlus exports, user names.
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;
using Jalrinix.AbpExtensions.Core.Files;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using OfficeOpenXml;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Users;

namespace Jalrinix.AbpExtensions.Core.Extensions
{
    public static class AbpExtensionsCoreExtensions
    {
        /// <summary>The value's [Description], else its name.</summary>
        public static string GetDescription<TEnum>(this TEnum value, bool inherit)
            where TEnum : struct, Enum
        {
            return typeof(TEnum).GetField(value.ToString())?.GetCustomAttribute<DescriptionAttribute>(inherit)?.Description
                   ?? value.ToString();
        }

        /// <summary>The item <paramref name="key"/> of extra values of type <typeparamref name="T"/> kept as a JSON object, as text; null if absent.</summary>
        public static string? GetItemString<T>(this string? values, string key)
        {
            if (string.IsNullOrWhiteSpace(values))
            {
                return null;
            }

            using var document = JsonDocument.Parse(values);
            if (document.RootElement.ValueKind != JsonValueKind.Object || !document.RootElement.TryGetProperty(key, out var item))
            {
                return null;
            }

            return item.ValueKind switch
            {
                JsonValueKind.Null => null,
                JsonValueKind.String => item.GetString(),
                _ => item.GetRawText()
            };
        }

        /// <summary>The first entity matching <paramref name="predicate"/>, with its details when <paramref name="includeDetails"/>; throws if none.</summary>
        public static async Task<T> FirstAsync<T>(this IReadOnlyRepository<T> repository, Expression<Func<T, bool>> predicate, bool includeDetails)
            where T : class, IEntity
        {
            var query = includeDetails ? await repository.WithDetailsAsync() : await repository.GetQueryableAsync();
            return await EntityFrameworkQueryableExtensions.FirstAsync(query.Where(predicate));
        }
    }
}

namespace Jalrinix.AbpExtensions.Core.Files
{
    /// <summary>A file written on the server, to be sent to the client.</summary>
    public class FileDto
    {
        public string FileName { get; set; }

        /// <summary>The MIME type.</summary>
        public string FileType { get; set; }

        public string FilePath { get; set; }
    }
}

namespace Jalrinix.AbpExtensions.EpPlus
{
    public abstract class EpPlusExcelExporterBase(IHostEnvironment hostEnvironment)
    {
        protected IHostEnvironment HostEnvironment { get; } = hostEnvironment;

        /// <summary>Runs <paramref name="creator"/> on a new workbook to its end and saves it to a temporary file under the content root.</summary>
        protected FileDto CreateExcelPackage(string fileName, Func<ExcelPackage, Task> creator)
        {
            var directory = Path.Combine(HostEnvironment.ContentRootPath, "Temp");
            Directory.CreateDirectory(directory);
            var file = new FileDto
            {
                FileName = fileName,
                FileType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                FilePath = Path.Combine(directory, Guid.NewGuid().ToString("N") + Path.GetExtension(fileName))
            };

            using var package = new ExcelPackage();
            creator(package).GetAwaiter().GetResult();
            package.SaveAs(new FileInfo(file.FilePath));
            return file;
        }
    }
}

namespace Jalrinix.AbpExtensions.Users.Extensions
{
    public static class CurrentUserFullNameExtensions
    {
        /// <summary>Surname and name, else the user name.</summary>
        public static string GetFullName(this ICurrentUser currentUser)
        {
            var fullName = $"{currentUser.SurName}{currentUser.Name}";
            return string.IsNullOrWhiteSpace(fullName) ? currentUser.UserName : fullName;
        }
    }
}
