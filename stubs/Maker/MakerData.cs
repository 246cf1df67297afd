// Stands in for the maker's user, organization-unit, base-data and work-order stores: the lists in the host configuration's section "MakerData".
using Microsoft.Extensions.Configuration;

namespace MakerStubs;

public class MakerUser
{
    public Guid Id { get; set; }

    public string UserName { get; set; }

    public string Name { get; set; }

    public string Position { get; set; }

    public List<Guid> OrganizationUnitIds { get; set; } = new();

    public string GetFullName() => string.IsNullOrWhiteSpace(Name) ? UserName : Name;
}

public class MakerOrganizationUnit
{
    public Guid Id { get; set; }

    public Guid? ParentId { get; set; }

    public string DisplayName { get; set; }
}

public static class MakerData
{
    public const string Section = "MakerData";

    /// <summary>The list <c>MakerData:{name}</c> of the configuration; empty when absent.</summary>
    public static List<T> GetMakerList<T>(this IConfiguration configuration, string name)
    {
        return configuration.GetSection($"{Section}:{name}").Get<List<T>>() ?? new List<T>();
    }
}
