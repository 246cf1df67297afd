/*
 * Maps products, units, SKUs, stocks and product codes between entities and DTOs, and maps
 * suppliers, factories and categories to lookup entries. On the input maps, MemberList.Source
 * makes configuration validation demand a target for each input member.
 */
using System;
using AutoMapper;
using Jalrinix.SparePartManagement.ProductCategories;
using Jalrinix.SparePartManagement.ProductCoding;
using Jalrinix.SparePartManagement.ProductFactories;
using Jalrinix.SparePartManagement.Products;
using Jalrinix.SparePartManagement.Products.Dtos;
using Jalrinix.SparePartManagement.Products.Models;
using Jalrinix.SparePartManagement.ProductSkus;
using Jalrinix.SparePartManagement.ProductStocks;
using Jalrinix.SparePartManagement.ProductStocks.Dtos;
using Jalrinix.SparePartManagement.RoomStocks;
using Jalrinix.SparePartManagement.RoomStocks.Dtos;
using Jalrinix.SparePartManagement.Shared;
using Jalrinix.SparePartManagement.Suppliers;
using Jalrinix.SparePartManagement.Units;

namespace Jalrinix.SparePartManagement;

public partial class SparePartManagementApplicationAutoMapperProfile
{
    partial void CreateProductMaps()
    {
        // Ignored members keep the DTO's defaults, so the unit, the supplier and factory names and
        // the SKUs are left unset by this map.
        CreateMap<Product, ProductDto>()
            .ForMember(x => x.UnitDto, o => o.Ignore())
            .ForMember(x => x.SupplierName, o => o.Ignore())
            .ForMember(x => x.ProductFactoryName, o => o.Ignore())
            .ForMember(x => x.Skus, o => o.Ignore());
        CreateMap<ProductCreateDto, Product>(MemberList.Source)
            .ForSourceMember(x => x.Children, o => o.DoNotValidate());
        CreateMap<ProductCreateBatchItemDto, Product>(MemberList.Source)
            .ForSourceMember(x => x.ParentCode, o => o.DoNotValidate());
        CreateMap<ProductUpdateDto, Product>(MemberList.Source)
            .ForMember(x => x.Id, o => o.Ignore())
            .ForSourceMember(x => x.Children, o => o.DoNotValidate());
        // This lets an update reuse the create shape. ProductCode is not copied, so it keeps the
        // create DTO's default.
        CreateMap<ProductUpdateDto, ProductCreateDto>()
            .ForMember(x => x.ProductCode, o => o.Ignore());
        CreateMap<Unit, UnitDto>()
            .ForMember(x => x.ParentUnit, o => o.Ignore())
            .ForMember(x => x.Children, o => o.Ignore());

        CreateMap<Supplier, LookupDto<Guid?>>()
            .ForMember(x => x.DisplayName, o => o.MapFrom(s => s.SupplierName));
        CreateMap<ProductFactory, LookupDto<Guid?>>()
            .ForMember(x => x.DisplayName, o => o.MapFrom(s => s.FactoryName));
        CreateMap<ProductCategory, LookupDto<Guid?>>();

        CreateMap<ProductWithNavigationProperties, ProductWithNavigationPropertiesDto>()
            .ForMember(x => x.Skus, o => o.Ignore());
        CreateMap<ProductWithDetails, ProductWithDetailsDto>();
        CreateMap<ProductWithSkuModel, ProductWithSkuDto>();
        CreateMap<ProductWithForms, ProductWithFormsDto>();
        CreateMap<ProductStockWithRoom, ProductStockWithRoomDto>();

        CreateMap<ProductSku, ProductSkuDto>()
            .ForMember(x => x.IsExpired, o => o.Ignore())
            .ForMember(x => x.IsCloseExpired, o => o.Ignore());
        CreateMap<ProductSku, ProductSkuWithoutProductDateDto>();
        CreateMap<ProductSku, ProductSkuExcelDto>()
            .ForMember(x => x.ProductCode, o => o.MapFrom(s => s.Product.ProductCode));
        CreateMap<ProductStock, ProductStockDto>();
        CreateMap<RoomStock, RoomStockDto>();
        CreateMap<ProductCode, ProductCodeDto>();
        CreateMap<ProductCodeItem, ProductCodeItemDto>();
    }
}
