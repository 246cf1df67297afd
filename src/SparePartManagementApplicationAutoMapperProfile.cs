using AutoMapper;

namespace Jalrinix.SparePartManagement;

/// <summary>
/// The object maps of the application layer; each area adds its maps in its own part of this class.
/// </summary>
public partial class SparePartManagementApplicationAutoMapperProfile : Profile
{
    public SparePartManagementApplicationAutoMapperProfile()
    {
        CreateProductMaps();
        CreateStoreFormMaps();
        CreateStoreCheckMaps();
        CreateThreeDHouseMaps();
        CreateMasterDataMaps();
    }

    partial void CreateProductMaps();
    partial void CreateStoreFormMaps();
    partial void CreateStoreCheckMaps();
    partial void CreateThreeDHouseMaps();
    partial void CreateMasterDataMaps();
}
