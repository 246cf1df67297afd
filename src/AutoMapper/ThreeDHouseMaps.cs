/*
 * Maps the 3D warehouse layout (areas, area styles, stores, groups, bins and area designs) in four
 * directions: to DTOs, from inputs onto entities, from entities back to inputs for copying, and
 * from the configured template data onto entities. The layout is a tree: an area holds styles and
 * stores, a store holds groups, and a group holds bins. The input and template maps skip the child
 * collections, so each level is mapped on its own. The file also holds the category, direct-scrap
 * and scrap store-form maps.
 */
using AutoMapper;
using Jalrinix.SparePartManagement.DirectScraps;
using Jalrinix.SparePartManagement.ProductCategories;
using Jalrinix.SparePartManagement.StoreForms;
using Jalrinix.SparePartManagement.ThreeDHouse;
using Jalrinix.SparePartManagement.ThreeDHouse.Dtos;

namespace Jalrinix.SparePartManagement;

public partial class SparePartManagementApplicationAutoMapperProfile
{
    partial void CreateThreeDHouseMaps()
    {
        CreateMap<ThreeDHouseArea, ThreeDHouseAreaDto>();
        CreateMap<ThreeDHouseAreaStyle, ThreeDHouseAreaStyleDto>();
        CreateMap<ThreeDHouseStore, ThreeDHouseStoreDto>();
        CreateMap<ThreeDHouseGroup, ThreeDHouseGroupDto>();
        CreateMap<ThreeDHouseBin, ThreeDHouseBinDto>();
        CreateMap<ThreeDHouseAreaDesign, ThreeDHouseAreaDesignDto>();

        // Inputs onto entities (validated on the input's members): the children are built by the
        // services, and a parent id is only taken when given.
        CreateMap<CreateOrUpdateThreeDHouseAreaDto, ThreeDHouseArea>(MemberList.Source)
            .ForMember(d => d.AreaStyles, o => o.Ignore()).ForSourceMember(s => s.AreaStyles, o => o.DoNotValidate())
            .ForMember(d => d.Stores, o => o.Ignore()).ForSourceMember(s => s.Stores, o => o.DoNotValidate());
        CreateMap<CreateOrUpdateThreeDHouseAreaStyleDto, ThreeDHouseAreaStyle>(MemberList.Source)
            .ForMember(d => d.AreaId, o => o.Condition(s => s.AreaId.HasValue));
        CreateMap<CreateOrUpdateThreeDHouseStoreDto, ThreeDHouseStore>(MemberList.Source)
            .ForMember(d => d.AreaId, o => o.Condition(s => s.AreaId.HasValue))
            .ForMember(d => d.Groups, o => o.Ignore()).ForSourceMember(s => s.Groups, o => o.DoNotValidate());
        CreateMap<CreateOrUpdateThreeDHouseGroupDto, ThreeDHouseGroup>(MemberList.Source)
            .ForMember(d => d.StoreId, o => o.Condition(s => s.StoreId.HasValue))
            .ForMember(d => d.Bins, o => o.Ignore()).ForSourceMember(s => s.Bins, o => o.DoNotValidate());
        CreateMap<CreateOrUpdateThreeDHouseBinDto, ThreeDHouseBin>(MemberList.Source)
            .ForMember(d => d.GroupId, o => o.Condition(s => s.GroupId.HasValue));
        CreateMap<CreateOrUpdateThreeDHouseAreaDesignDto, ThreeDHouseAreaDesign>(MemberList.Source);

        // The copy of an area: the children go with it, without their parents' ids.
        CreateMap<ThreeDHouseArea, CreateOrUpdateThreeDHouseAreaDto>();
        // The ignored AreaId stays null on the copy. When the copy is mapped back through the
        // input map above, that map's Condition leaves the target's AreaId as it is.
        CreateMap<ThreeDHouseAreaStyle, CreateOrUpdateThreeDHouseAreaStyleDto>().ForMember(d => d.AreaId, o => o.Ignore());
        CreateMap<ThreeDHouseStore, CreateOrUpdateThreeDHouseStoreDto>().ForMember(d => d.AreaId, o => o.Ignore());
        CreateMap<ThreeDHouseGroup, CreateOrUpdateThreeDHouseGroupDto>().ForMember(d => d.StoreId, o => o.Ignore());
        CreateMap<ThreeDHouseBin, CreateOrUpdateThreeDHouseBinDto>().ForMember(d => d.GroupId, o => o.Ignore());

        // The configured template.
        CreateMap<AreaData, ThreeDHouseArea>(MemberList.Source)
            .ForMember(d => d.AreaStyles, o => o.Ignore()).ForSourceMember(s => s.AreaStyles, o => o.DoNotValidate())
            .ForMember(d => d.Stores, o => o.Ignore()).ForSourceMember(s => s.Stores, o => o.DoNotValidate());
        CreateMap<AreaStyleData, ThreeDHouseAreaStyle>(MemberList.Source);
        CreateMap<StoreData, ThreeDHouseStore>(MemberList.Source)
            .ForMember(d => d.Groups, o => o.Ignore()).ForSourceMember(s => s.Groups, o => o.DoNotValidate());
        CreateMap<GroupData, ThreeDHouseGroup>(MemberList.Source)
            .ForMember(d => d.Bins, o => o.Ignore()).ForSourceMember(s => s.Bins, o => o.DoNotValidate());
        CreateMap<BinData, ThreeDHouseBin>(MemberList.Source);

        // A category's Children are not filled here and keep their default.
        CreateMap<ProductCategory, ProductCategoryDto>().ForMember(d => d.Children, o => o.Ignore());
        CreateMap<ProductCategory, ProductCategoryExcelDto>();

        // A same-type map, so one item DTO can be copied onto another instance member by member.
        CreateMap<DirectScrapsCreateItemEntityDto, DirectScrapsCreateItemEntityDto>();
        // Used by ProjectTo: what the database lacks is filled by the service.
        CreateMap<DirectScrapItem, DirectScrapsCreateItemEntityDto>()
            .ForMember(d => d.ReturnInStoreFormId, o => o.MapFrom(s => s.StoreFormId))
            .ForMember(d => d.ProductSkuNum, o => o.MapFrom(s => s.Num))
            .ForMember(d => d.ProductImageUrl, o => o.Ignore())
            .ForMember(d => d.ProductName, o => o.Ignore())
            .ForMember(d => d.ProductNo, o => o.Ignore())
            .ForMember(d => d.FlowStatus, o => o.Ignore())
            .ForMember(d => d.RoomNo, o => o.Ignore())
            .ForMember(d => d.ShelfNo, o => o.Ignore())
            .ForMember(d => d.RoomName, o => o.Ignore())
            .ForMember(d => d.ShelfName, o => o.Ignore())
            .ForMember(d => d.ReturnInStoreFormTitle, o => o.Ignore())
            .ForMember(d => d.CreatorName, o => o.Ignore());
        // The creator and organization-unit names are not taken from the scrap and stay unset.
        CreateMap<DirectScrap, DirectScrapsDto>()
            .ForMember(d => d.CreatorName, o => o.Ignore())
            .ForMember(d => d.RequestOrganizationUnitDisplayName, o => o.Ignore());
        CreateMap<StoreForm, ScrapStoreFormDto>().ForMember(d => d.CreatorName, o => o.Ignore());
        // The SKU, scrap, stock and scrap-limit members are not taken from the store-form item.
        CreateMap<StoreFormItem, ScrapStoreFormItemDto>()
            .ForMember(d => d.ProductSku, o => o.Ignore())
            .ForMember(d => d.ScrapItems, o => o.Ignore())
            .ForMember(d => d.ScrapedCount, o => o.Ignore())
            .ForMember(d => d.CurrentStock, o => o.Ignore())
            .ForMember(d => d.CanScrapNum, o => o.Ignore());
    }
}
