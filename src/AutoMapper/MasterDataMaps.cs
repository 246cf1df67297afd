/*
 * Maps the supplier, factory, tag and store-box entities to their output and Excel shapes, and
 * maps a store-box input onto a new box.
 */
using AutoMapper;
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
        // Code and the suggestions are set through the box's methods by the service.
        CreateMap<CreateUpdateStoreBoxDto, StoreBox>(MemberList.None)
            .ConstructUsing(s => new StoreBox(Guid.Empty, s.Code!))
            .ForMember(d => d.Code, o => o.Ignore())
            .ForMember(d => d.Suggests, o => o.Ignore());
    }
}
