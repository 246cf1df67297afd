/*
 * Maps store rooms, areas, check forms with their items, users and products, check plans, jobs and
 * inventories to DTOs, and maps check-form inputs onto items and forms. Item update input can go
 * straight onto an existing item or first become a create DTO.
 */
using Jalrinix.SparePartManagement.Inventories;
using Jalrinix.SparePartManagement.StoreCheckForms;
using Jalrinix.SparePartManagement.StoreCheckJobs;
using Jalrinix.SparePartManagement.StoreChecks;
using Jalrinix.SparePartManagement.StoreRoomAreas;
using Jalrinix.SparePartManagement.StoreRooms;

namespace Jalrinix.SparePartManagement;

public partial class SparePartManagementApplicationAutoMapperProfile
{
    partial void CreateStoreCheckMaps()
    {
        CreateMap<StoreRoom, StoreRoomDto>();
        CreateMap<StoreRoomArea, StoreRoomAreaDto>();

        CreateMap<StoreCheckForm, StoreCheckFormDto>()
            .ForMember(x => x.CheckabledCurrentUser, o => o.Ignore());
        CreateMap<StoreCheckFormItem, StoreCheckFormItemDto>()
            .ForMember(x => x.CheckResult, o => o.MapFrom(x => x.GetCheckResult()));
        CreateMap<StoreCheckFormUser, StoreCheckFormUserDto>();
        CreateMap<StoreCheckFormProduct, StoreCheckFormProductDto>()
            .ForMember(x => x.Status, o => o.Ignore())
            .ForMember(x => x.CheckNum, o => o.Ignore())
            .ForMember(x => x.Items, o => o.Ignore());
        CreateMap<StoreCheckFormItemCreateDto, StoreCheckFormItem>(AutoMapper.MemberList.Source)
            .ForSourceMember(x => x.Children, o => o.DoNotValidate());
        CreateMap<StoreCheckFormItemUpdateDto, StoreCheckFormItemCreateDto>()
            .ForMember(x => x.BeforeNum, o => o.Ignore())
            .ForMember(x => x.Children, o => o.Ignore());
        // An existing item takes only its count and remark from the input.
        CreateMap<StoreCheckFormItemUpdateDto, StoreCheckFormItem>(AutoMapper.MemberList.None)
            .ForMember(x => x.Id, o => o.Ignore())
            .ForMember(x => x.ProductId, o => o.Ignore())
            .ForMember(x => x.SkuId, o => o.Ignore())
            .ForMember(x => x.ShelfId, o => o.Ignore())
            .ForMember(x => x.ProductionDate, o => o.Ignore())
            .ForMember(x => x.Sort, o => o.Ignore());
        // MemberList.None skips the mapped-member check. Items is never copied, so the form's item
        // collection is left as it is.
        CreateMap<StoreCheckFormUpdateDto, StoreCheckForm>(AutoMapper.MemberList.None)
            .ForMember(x => x.Items, o => o.Ignore());

        CreateMap<StoreCheckPlan, StoreCheckPlanDto>();
        CreateMap<StoreCheckPlan, StoreCheckPlanExcelDto>();
        CreateMap<StoreCheckJob, StoreCheckJobDto>();
        CreateMap<StoreCheckJob, StoreCheckJobExcelDto>();

        CreateMap<Inventory, InventoryDto>();
        CreateMap<Inventory, InventoryExcelDto>();
    }
}
