// Stands in for Jalrinix.Utility (the maker's general helpers): sequential async select, enum descriptions, day bounds, the enum DTO.
using System.ComponentModel;
using System.Reflection;

namespace Jalrinix.Utility
{
    public static class AsyncSelectExtensions
    {
        /// <summary>Awaits the selector for each item in turn (never in parallel).</summary>
        public static async Task<List<TResult>> SelectAsync<TSource, TResult>(this IEnumerable<TSource> source, Func<TSource, Task<TResult>> selector)
        {
            var results = new List<TResult>();
            foreach (var item in source)
            {
                results.Add(await selector(item));
            }

            return results;
        }
    }

    [Serializable]
    public class EnumDto
    {
    }
}

namespace Jalrinix.Utility.Enums
{
    public static class EnumDescriptionExtensions
    {
        /// <summary>The value's [Description], else its name.</summary>
        public static string GetDescription(this Enum value)
        {
            return value.GetType().GetField(value.ToString())?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? value.ToString();
        }
    }
}

namespace Jalrinix.Utility.Date
{
    public static class DayBoundExtensions
    {
        /// <summary>The start of the value's day.</summary>
        public static DateTime? Begin(this DateTime? value) => value?.Date;

        /// <summary>The last tick of the value's day.</summary>
        public static DateTime? End(this DateTime? value) => value?.Date.AddDays(1).AddTicks(-1);
    }
}
