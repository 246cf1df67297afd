/*
 * Builds the next box code from the tenant's settings. The prefix and suffix are joined to the
 * number by the separator; the repository returns codes starting with that head, and the largest
 * number found, plus one, is padded to the set length.
 */
using Jalrinix.SparePartManagement.Settings;
using Volo.Abp.Domain.Services;
using Volo.Abp.SettingManagement;

namespace Jalrinix.SparePartManagement.StoreBoxes;

public class StoreBoxManager : DomainService, IStoreBoxManager
{
    private readonly IStoreBoxRepository _storeBoxRepository;
    private readonly ISettingManager _settingManager;

    public StoreBoxManager(IStoreBoxRepository storeBoxRepository, ISettingManager settingManager)
    {
        _storeBoxRepository = storeBoxRepository;
        _settingManager = settingManager;
    }

    public virtual async Task<string> GetNextCodeAsync(string? codePrefix)
    {
        var prefix = codePrefix.IsNullOrWhiteSpace()
            ? await _settingManager.GetOrNullForCurrentTenantAsync(SparePartManagementSettings.StoreBoxCodePrefix) ?? ""
            : codePrefix!;
        // An unset or non-numeric length becomes 0, so the number is not padded.
        var length = int.TryParse(await _settingManager.GetOrNullForCurrentTenantAsync(SparePartManagementSettings.StoreBoxCodeLength), out var parsedLength) ? parsedLength : 0;
        var suffix = await _settingManager.GetOrNullForCurrentTenantAsync(SparePartManagementSettings.StoreBoxCodeSuffix) ?? "";
        var separator = await _settingManager.GetOrNullForCurrentTenantAsync(SparePartManagementSettings.StoreBoxCodeSeparator) ?? "";

        // An empty prefix or suffix drops its separator too, so a code never starts or ends with a
        // bare separator.
        var head = prefix.IsNullOrEmpty() ? "" : prefix + separator;
        var tail = suffix.IsNullOrEmpty() ? "" : separator + suffix;
        var next = 1L;
        foreach (var code in await _storeBoxRepository.GetCodesStartWithAsync(head))
        {
            // Only codes whose middle part is a number count. Example: head "SB-", no tail, codes
            // "SB-000007" and "SB-ABC" give next 8 and "SB-000008"; with no matching code the
            // result is "SB-000001".
            if (code.Length > head.Length + tail.Length && code.EndsWith(tail)
                && long.TryParse(code.Substring(head.Length, code.Length - head.Length - tail.Length), out var number)
                && number >= next)
            {
                next = number + 1;
            }
        }

        return head + next.ToString().PadLeft(length, '0') + tail;
    }
}
