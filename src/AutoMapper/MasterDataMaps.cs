using Jalrinix.SparePartManagement.ProductFactories;
using Jalrinix.SparePartManagement.StoreBoxes;
using Jalrinix.SparePartManagement.StoreBoxes.Dtos;
using Jalrinix.SparePartManagement.Suppliers;
using Jalrinix.SparePartManagement.Tags;

namespace Jalrinix.SparePartManagement;

public partial class SparePartManagementApplicationAutoMapperProfile
{
    partial void CreateMasterDataMaps()
    {
        CreateMap<Supplier, SupplierDto>();
        CreateMap<Supplier, SupplierExcelDto>();
        CreateMap<ProductFactory, ProductFactoryDto>();
        CreateMap<ProductFactory, ProductFactoryExcelDto>();
        CreateMap<Tag, TagDto>();
        CreateMap<Tag, TagExcelDto>();

        CreateMap<StoreBox, StoreBoxDto>()
            .ForMember(d => d.Suggests, o => o.MapFrom(s => s.Suggests.Select(x => x.ProductId)));
        // Code, the location and the suggestions are set through the box's methods by the service.
        CreateMap<CreateUpdateStoreBoxDto, StoreBox>()
            .ConstructUsing(s => new StoreBox(Guid.Empty, s.Code!))
            .ForMember(d => d.Id, o => o.Ignore())
            .ForMember(d => d.TenantId, o => o.Ignore())
            .ForMember(d => d.Code, o => o.Ignore())
            .ForMember(d => d.StoreRoomAreaId, o => o.Ignore())
            .ForMember(d => d.Suggests, o => o.Ignore())
            .ForMember(d => d.ExtraProperties, o => o.Ignore())
            .ForMember(d => d.ConcurrencyStamp, o => o.Ignore())
            .ForMember(d => d.CreationTime, o => o.Ignore())
            .ForMember(d => d.CreatorId, o => o.Ignore())
            .ForMember(d => d.LastModificationTime, o => o.Ignore())
            .ForMember(d => d.LastModifierId, o => o.Ignore())
            .ForMember(d => d.IsDeleted, o => o.Ignore())
            .ForMember(d => d.DeleterId, o => o.Ignore())
            .ForMember(d => d.DeletionTime, o => o.Ignore());
    }
}
