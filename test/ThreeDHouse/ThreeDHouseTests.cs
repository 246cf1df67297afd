/*
 * Drives the 3D house application services through the test base's CallAsync helper, checking what
 * each call persists by reading it back. An area is a tree of styles, stores, groups and bins
 * built from one nested DTO. Tests create, list, update, copy, seed from a template, save into a
 * store room and delete areas, then cover the one-per-room design service and the plain per-child
 * services. Each test takes a fresh random area number, and every child number is derived from it,
 * so renumbering can be checked by prefix and number-uniqueness rules don't trip over other tests'
 * data.
 */
using Jalrinix.SparePartManagement.StoreRoomAreas;
using Jalrinix.SparePartManagement.StoreRooms;
using Jalrinix.SparePartManagement.ThreeDHouse.Dtos;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;
using Xunit;

namespace Jalrinix.SparePartManagement.ThreeDHouse;

public class ThreeDHouseTests(SparePartManagementTestFixture fixture) : SparePartManagementTestBase(fixture)
{
    /// <summary>
    /// Gives "A" plus the first eight hex digits of a new GUID, such as "A3f9c01b2". The randomness
    /// matters because initial-store and copy reject a number that is already taken.
    /// </summary>
    private static string NewNo() => "A" + Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Builds one store, one group and two bins whose numbers extend the area number level by
    /// level. For "A1" that is store "A1-01", group "A1-01-01" and bins "A1-01-01-01" and
    /// "A1-01-01-02". The assertions below compare these exact strings. roomId stays null unless a
    /// test links the area to a room.
    /// </summary>
    private static CreateOrUpdateThreeDHouseAreaDto NewArea(string no, Guid? roomId = null) => new()
    {
        No = no, Name = "Area", StoreRoomId = roomId,
        AreaStyles = [new() { ObjectName = "title", Style = "red" }],
        Stores =
        [
            new()
            {
                No = no + "-01", Name = "S1",
                Groups = [new() { No = no + "-01-01", Bins = [new() { No = no + "-01-01-01", Code = "01" }, new() { No = no + "-01-01-02", Code = "02" }] }]
            }
        ]
    };

    private Task<ThreeDHouseAreaDto> CreateAsync(CreateOrUpdateThreeDHouseAreaDto input) =>
        CallAsync<ThreeDHouseAreaAppService, ThreeDHouseAreaDto>(s => s.CreateAsync(input));

    private Task<ThreeDHouseAreaDto> GetAsync(Guid id) =>
        CallAsync<ThreeDHouseAreaAppService, ThreeDHouseAreaDto>(s => s.GetAsync(id));

    /// <summary>
    /// Collects the bin numbers from all stores and groups and sorts them, so the assertions don't
    /// depend on the order in which the service returns children.
    /// </summary>
    private static List<string> BinNos(ThreeDHouseAreaDto area) =>
        area.Stores.SelectMany(x => x.Groups).SelectMany(x => x.Bins).Select(x => x.No).OrderBy(x => x).ToList();

    [Fact]
    public async Task Area_is_created_with_its_children_listed_by_number_and_deleted()
    {
        var no = NewNo();
        var created = await CreateAsync(NewArea(no));

        // Reads the area back by id instead of trusting the create result, so the assertions cover
        // what was stored.
        var area = await GetAsync(created.Id);
        Assert.Equal("title", Assert.Single(area.AreaStyles).ObjectName);
        Assert.Equal(no + "-01", Assert.Single(area.Stores).No);
        Assert.Equal([no + "-01-01-01", no + "-01-01-02"], BinNos(area));

        // The filter is the test's own random number, so Assert.Single would fail if the filter
        // also matched other tests' areas.
        var list = await CallAsync<ThreeDHouseAreaAppService, PagedResultDto<ThreeDHouseAreaDto>>(s =>
            s.GetListAsync(new GetThreeDHouseAreasRequestDto { Filter = no }));
        Assert.Equal(created.Id, Assert.Single(list.Items).Id);

        await CallAsync<ThreeDHouseAreaAppService>(s => s.DeleteAsync(created.Id));
        // After the delete, any exception on lookup passes; the exact exception type isn't pinned.
        await Assert.ThrowsAnyAsync<Exception>(() => GetAsync(created.Id));
    }

    [Fact]
    public async Task Update_merges_the_children_by_number_and_keeps_the_missing_ones()
    {
        var no = NewNo();
        var created = await CreateAsync(NewArea(no));
        // The update starts from the same template, so store "-01" and group "-01-01" match the
        // existing children by number. The bin list is then cut down to the new "-01-01-03", and a
        // second store "-02" is added.
        var input = NewArea(no);
        input.Name = "Renamed";
        input.AreaStyles = [new() { ObjectName = "title", Style = "blue" }, new() { ObjectName = "door" }];
        input.Stores[0].Name = "S1b";
        input.Stores[0].Groups[0].Bins = [new() { No = no + "-01-01-03", Code = "03" }];
        input.Stores.Add(new() { No = no + "-02", Groups = [new() { No = no + "-02-01", Bins = [new() { No = no + "-02-01-01" }] }] });

        await CallAsync<ThreeDHouseAreaAppService, ThreeDHouseAreaDto>(s => s.UpdateAsync(created.Id, input));

        var area = await GetAsync(created.Id);
        Assert.Equal("Renamed", area.Name);
        Assert.Equal("blue", area.AreaStyles.Single(x => x.ObjectName == "title").Style);
        // Two styles result: "title" changed to blue, and "door" added.
        Assert.Equal(2, area.AreaStyles.Count);
        Assert.Equal("S1b", area.Stores.Single(x => x.No == no + "-01").Name);
        // Bins 01 and 02 were left out of the update yet remain, so the merge adds and updates by
        // number and doesn't drop missing children: the original two, plus 03, plus the new
        // store's bin.
        Assert.Equal([no + "-01-01-01", no + "-01-01-02", no + "-01-01-03", no + "-02-01-01"], BinNos(area));
    }

    [Fact]
    public async Task Initial_store_renumbers_the_template_and_refuses_blank_or_taken_numbers()
    {
        var no = NewNo();
        // A whitespace-only number is rejected as blank.
        await Assert.ThrowsAsync<UserFriendlyException>(() =>
            CallAsync<ThreeDHouseAreaAppService, ThreeDHouseAreaDto>(s => s.InitialStoreAsync(new ThreeDHouseInitialStoreDto { No = " " })));

        var initial = await CallAsync<ThreeDHouseAreaAppService, ThreeDHouseAreaDto>(s =>
            s.InitialStoreAsync(new ThreeDHouseInitialStoreDto { No = no }));
        var area = await GetAsync(initial.Id);
        Assert.Equal(no, area.No);
        Assert.NotEmpty(area.AreaStyles);
        Assert.NotEmpty(BinNos(area));
        // Every template bin is renumbered under the given number, joined by "-".
        Assert.All(BinNos(area), x => Assert.StartsWith(no + "-", x));

        // A second call with the same number is refused, because an area with that number now
        // exists.
        await Assert.ThrowsAsync<UserFriendlyException>(() =>
            CallAsync<ThreeDHouseAreaAppService, ThreeDHouseAreaDto>(s => s.InitialStoreAsync(new ThreeDHouseInitialStoreDto { No = no })));

        // A separate "P"-prefixed number is used here, so this call is independent of the area
        // created above.
        var json = await CallAsync<ThreeDHouseAreaAppService, ThreeDHouseAreaDesignDto>(s =>
            s.GetInitJsonAsync(new ThreeDHouseInitialStoreDto { No = "P" + no }));
        Assert.Contains("\"No\":\"P" + no + "\"", json.Json);
        // Only the first store's first group is inspected. GetProperty throws if the JSON lacks
        // these PascalCase names, which fails the test.
        var bins = System.Text.Json.JsonDocument.Parse(json.Json).RootElement.GetProperty("Stores")[0].GetProperty("Groups")[0].GetProperty("Bins").EnumerateArray().ToList();
        Assert.NotEmpty(bins);
        // Each template bin gets a real, non-empty Id in the generated JSON.
        Assert.All(bins, b => Assert.NotEqual(Guid.Empty, b.GetProperty("Id").GetGuid()));
    }

    [Fact]
    public async Task Copy_renumbers_every_level_and_refuses_a_taken_number()
    {
        var no = NewNo();
        var source = await CreateAsync(NewArea(no));
        var newNo = NewNo();

        var copy = await CallAsync<ThreeDHouseAreaAppService, ThreeDHouseAreaDto>(s =>
            s.CopyAsync(source.Id, new CopyThreeDHouseAreaDto { No = newNo }));

        var area = await GetAsync(copy.Id);
        Assert.Equal(newNo, area.No);
        // The copy renumbers the store and the bins under the new number.
        Assert.Equal(newNo + "-01", Assert.Single(area.Stores).No);
        Assert.Equal([newNo + "-01-01-01", newNo + "-01-01-02"], BinNos(area));
        // The source keeps its own numbers, so the copy doesn't alter the original.
        Assert.Equal([no + "-01-01-01", no + "-01-01-02"], BinNos(await GetAsync(source.Id)));

        // Copying onto the source's own number is refused.
        await Assert.ThrowsAsync<UserFriendlyException>(() =>
            CallAsync<ThreeDHouseAreaAppService, ThreeDHouseAreaDto>(s => s.CopyAsync(source.Id, new CopyThreeDHouseAreaDto { No = no })));
    }

    [Fact]
    public async Task Save_to_room_writes_the_bins_as_locations_of_the_room()
    {
        var no = NewNo();
        // Seeds a room plus a location whose code equals the first bin number, named "old", so the
        // save has to deal with an existing code.
        var roomId = await WithUnitOfWorkAsync(async sp =>
        {
            var room = await sp.GetRequiredService<IRepository<StoreRoom, Guid>>().InsertAsync(new StoreRoom(Guid.NewGuid(), "R" + no, "Room"));
            await sp.GetRequiredService<IRepository<StoreRoomArea, Guid>>()
                .InsertAsync(new StoreRoomArea(Guid.NewGuid(), room.Id, no + "-01-01-01", "old"));
            return room.Id;
        });
        var created = await CreateAsync(NewArea(no, roomId));

        var found = await CallAsync<ThreeDHouseAreaAppService, ThreeDHouseAreaDto>(s => s.FindByRoomAsync(roomId));
        Assert.Equal(created.Id, found.Id);
        await CallAsync<ThreeDHouseAreaAppService, ThreeDHouseAreaDto>(s => s.SaveToRoomAsync(created.Id));

        var locations = await WithUnitOfWorkAsync(sp =>
            sp.GetRequiredService<IRepository<StoreRoomArea, Guid>>().GetListAsync(x => x.RoomId == roomId));
        // Exactly two codes remain, so the pre-existing "-01-01-01" is not duplicated.
        Assert.Equal([no + "-01-01-01", no + "-01-01-02"], locations.Select(x => x.Code).OrderBy(x => x).ToList());
        // Name equals code for every location, including the seeded one, so its name "old" was
        // overwritten.
        Assert.All(locations, x => Assert.Equal(x.Code, x.Name));
    }

    [Fact]
    public async Task Design_is_one_per_room()
    {
        var roomId = Guid.NewGuid();
        var first = await CallAsync<ThreeDHouseAreaDesignAppService, ThreeDHouseAreaDesignDto>(s =>
            s.CreateAsync(new CreateOrUpdateThreeDHouseAreaDesignDto { RoomId = roomId, Name = "d", Json = "{}" }));
        var second = await CallAsync<ThreeDHouseAreaDesignAppService, ThreeDHouseAreaDesignDto>(s =>
            s.CreateAsync(new CreateOrUpdateThreeDHouseAreaDesignDto { RoomId = roomId, Name = "d2", Json = "{\"a\":1}" }));

        // A second create for the same room returns the first design's id rather than adding a
        // row.
        Assert.Equal(first.Id, second.Id);
        var found = await CallAsync<ThreeDHouseAreaDesignAppService, ThreeDHouseAreaDesignDto>(s => s.FindByRoomAsync(roomId));
        // The later create's Json replaced the earlier "{}".
        Assert.Equal("{\"a\":1}", found.Json);
        var list = await CallAsync<ThreeDHouseAreaDesignAppService, PagedResultDto<ThreeDHouseAreaDesignDto>>(s =>
            s.GetListAsync(new PagedAndSortedResultRequestDto { MaxResultCount = 1000 }));
        // The large page size keeps this design within the page among other tests' designs; the
        // predicate counts only this room.
        Assert.Single(list.Items, x => x.RoomId == roomId);

        await CallAsync<ThreeDHouseAreaDesignAppService>(s => s.DeleteAsync(first.Id));
        // After deletion, the lookup by room gives null rather than throwing.
        Assert.Null(await CallAsync<ThreeDHouseAreaDesignAppService, ThreeDHouseAreaDesignDto>(s => s.FindByRoomAsync(roomId)));
    }

    [Fact]
    public async Task Children_have_plain_crud_services()
    {
        // An area with no children, so each child service below builds the tree by parent id.
        var area = await CreateAsync(new CreateOrUpdateThreeDHouseAreaDto { No = NewNo() });
        var style = await CallAsync<ThreeDHouseAreaStyleAppService, ThreeDHouseAreaStyleDto>(s =>
            s.CreateAsync(new CreateOrUpdateThreeDHouseAreaStyleDto { AreaId = area.Id, ObjectName = "o" }));
        var store = await CallAsync<ThreeDHouseStoreAppService, ThreeDHouseStoreDto>(s =>
            s.CreateAsync(new CreateOrUpdateThreeDHouseStoreDto { AreaId = area.Id, No = "S" }));
        var group = await CallAsync<ThreeDHouseGroupAppService, ThreeDHouseGroupDto>(s =>
            s.CreateAsync(new CreateOrUpdateThreeDHouseGroupDto { StoreId = store.Id, No = "G" }));
        var bin = await CallAsync<ThreeDHouseBinAppService, ThreeDHouseBinDto>(s =>
            s.CreateAsync(new CreateOrUpdateThreeDHouseBinDto { GroupId = group.Id, No = "B" }));

        // An update without the parent's id keeps the parent.
        await CallAsync<ThreeDHouseBinAppService, ThreeDHouseBinDto>(s => s.UpdateAsync(bin.Id, new CreateOrUpdateThreeDHouseBinDto { No = "B2" }));
        var updated = await CallAsync<ThreeDHouseBinAppService, ThreeDHouseBinDto>(s => s.GetAsync(bin.Id));
        // The tuple compares number and parent in one assertion: GroupId is unchanged although the
        // update input left it unset.
        Assert.Equal(("B2", group.Id), (updated.No, updated.GroupId));
        Assert.Equal(style.Id, (await CallAsync<ThreeDHouseAreaStyleAppService, ThreeDHouseAreaStyleDto>(s => s.GetAsync(style.Id))).Id);
        // The bin change made through the bin service shows in the area's nested read.
        Assert.Equal("B2", Assert.Single((await GetAsync(area.Id)).Stores.Single().Groups.Single().Bins).No);
        var groups = await CallAsync<ThreeDHouseGroupAppService, PagedResultDto<ThreeDHouseGroupDto>>(s =>
            s.GetListAsync(new PagedAndSortedResultRequestDto { MaxResultCount = 1000 }));
        Assert.Contains(groups.Items, x => x.Id == group.Id);

        await CallAsync<ThreeDHouseStoreAppService>(s => s.DeleteAsync(store.Id));
        // Deleting the store through its own service removes it from the area.
        Assert.Empty((await GetAsync(area.Id)).Stores);
    }
}
