/*
 * Creates, updates, deletes, queries and exports spare-part products, including parent/child
 * product trees, QR codes and Excel files. Single creation recurses through nested children, and
 * every level runs the same code, duplicate and unit checks. Batch creation collects per-row
 * errors instead of throwing, then links children to parents by code before one bulk insert. The
 * create, batch-create, delete and top-level update paths publish a ProductParentIdChangedEvent
 * for each affected parent. Excel downloads take two calls: GetDownloadTokenAsync caches a
 * short-lived token, and the anonymous download methods accept only a token still in that cache.
 * The export sheet and the import template's dropdowns use the same column layout.
 */
using AutoMapper.QueryableExtensions;
using Jalrinix.Basals.Workflows;
using Jalrinix.SparePartManagement.CodeGenerators;
using Jalrinix.SparePartManagement.ProductCategories;
using Jalrinix.SparePartManagement.ProductFactories;
using Jalrinix.SparePartManagement.Products.Dtos;
using Jalrinix.SparePartManagement.Products.Models;
using Jalrinix.SparePartManagement.ProductSkus;
using Jalrinix.SparePartManagement.Shared;
using Jalrinix.SparePartManagement.StoreForms;
using Jalrinix.SparePartManagement.StoreRooms;
using Jalrinix.SparePartManagement.Suppliers;
using Jalrinix.SparePartManagement.Units;
using Jalrinix.Utility.Date;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Authorization;
using Volo.Abp.Caching;
using Volo.Abp.Content;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus;
using Volo.Abp.EventBus.Local;
using Volo.Abp.IO;
using Volo.Abp.MultiTenancy;
using Volo.Abp.ObjectMapping;
using Volo.Abp.Uow;
using Jalrinix.Basals.BaseDatas;
using Volo.Abp.Data;

namespace Jalrinix.SparePartManagement.Products;

/// <summary>
/// This permission applies to every member. Create, delete and edit methods add their own
/// permission on top. The two methods marked AllowAnonymous skip user authorization and rely on the
/// cached download token instead.
/// </summary>
[Authorize("SparePartManagement.Products")]
public class ProductsAppService : SparePartManagementAppService, IProductsAppService
{
    private readonly IProductRepository _productRepository;
    private readonly IProductManager _productManager;
    private readonly IStoreFormRepository _storeFormRepository;
    private readonly ISupplierRepository _supplierRepository;
    private readonly IProductCategoryRepository _productCategoryRepository;
    private readonly IProductFactoryRepository _productFactoryRepository;
    private readonly IBaseDataAppService _baseDataAppService;
    private readonly IStoreRoomRepository _storeRoomRepository;
    private readonly IProductSkuRepository _productSkuRepository;
    private readonly ICodeGenerator _codeGenerator;
    private readonly IRepository<Unit> _unitRepository;
    /// <summary>
    /// Read in GetListAsync for the ProductExpired:CloseExpireDay setting, a whole number of days.
    /// </summary>
    private readonly IConfiguration _configuration;
    /// <summary>
    /// Keyed by the token string itself. GetDownloadTokenAsync writes the entries and both Excel
    /// download methods read them.
    /// </summary>
    private readonly IDistributedCache<ProductExcelDownloadTokenCacheItem, string> _excelDownloadTokenCache;
    protected IDistributedCache<ProductWithFormsCacheItem> ProductWithFormsCache { get; }
    private readonly IProductCategoriesAppService _productCategoriesAppService;
    /// <summary>
    /// Used in UpdateChildCount to switch off the multi-tenant filter for the duration of the scan.
    /// </summary>
    private readonly IDataFilter _datafilter;

    public ProductsAppService(
        IStoreRoomRepository storeRoomRepository,
        IStoreFormRepository storeFormRepository,
        IProductRepository productRepository,
        IProductManager productManager,
        ISupplierRepository supplierRepository,
        IProductCategoryRepository productCategoryRepository,
        IProductFactoryRepository productFactoryRepository,
        IBaseDataAppService baseDataAppService,
        IProductSkuRepository productSkuRepository,
        ICodeGenerator codeGenerator,
        IDistributedCache<ProductWithFormsCacheItem> productWithFormsCache,
        IDistributedCache<ProductExcelDownloadTokenCacheItem, string> excelDownloadTokenCache,
        IRepository<Unit> unitRepository,
        IProductCategoriesAppService productCategoriesAppService,
        IConfiguration configuration,
        IDataFilter datafilter)
    {
        _storeRoomRepository = storeRoomRepository;
        _storeFormRepository = storeFormRepository;
        _productRepository = productRepository;
        _productManager = productManager;
        _supplierRepository = supplierRepository;
        _productCategoryRepository = productCategoryRepository;
        _productFactoryRepository = productFactoryRepository;
        _baseDataAppService = baseDataAppService;
        _productSkuRepository = productSkuRepository;
        _codeGenerator = codeGenerator;
        _excelDownloadTokenCache = excelDownloadTokenCache;
        ProductWithFormsCache = productWithFormsCache;
        _unitRepository = unitRepository;
        _productCategoriesAppService = productCategoriesAppService;
        _configuration = configuration;
        _datafilter = datafilter;
    }

    /// <summary>
    /// Runs the recursive creation. The returned dto describes the top product, while every product
    /// in input.Children has been inserted as well.
    /// </summary>
    [Authorize("SparePartManagement.Products.Create")]
    public virtual async Task<ProductDto> CreateAsync(ProductCreateDto input)
    {
        var product = await CreateProductAsync(input);
        return ObjectMapper.Map<Product, ProductDto>(product);
    }

    /// <summary>
    /// Validates a create request before it is mapped. It can write a generated code back into
    /// input.ProductCode, so it must run before the dto becomes an entity. The generator call is
    /// wrapped in TryRunInLockAsync with the fixed key "Generate_SparePart_Code".
    /// </summary>
    private async Task CheckProductAsync(ProductCreateDto input)
    {
        if (input.ProductCode.IsNullOrWhiteSpace())
        {
            input.ProductCode = await TryRunInLockAsync(async () =>
            {
                return await _codeGenerator.GenerateSparePartCodeAsync();
            }, "Generate_SparePart_Code");
        }
        // A code, whether supplied or generated, must not match the code of any stored product.
        if (!await CheckCodeIfCouldUsedAsync(input.ProductCode))
        {
            throw new UserFriendlyException("产品编码已被使用！", logLevel: LogLevel.Warning);
        }

        // Rejects the request when a stored product matches all four of its name, specification,
        // supplier and factory.
        if (!await CheckProductCouldCreatedAsync(input))
        {
            throw new UserFriendlyException("相同名称规格厂家供应商的产品已存在！", logLevel: LogLevel.Warning);
        }
    }

    /// <summary>
    /// Creates one product and then, depth first, each of its children, passing this product's Id
    /// as parentId. Each insert is saved at once, so a later sibling with the same name,
    /// specification, supplier and factory as an earlier sibling fails the duplicate check and
    /// throws.
    /// </summary>
    private async Task<Product> CreateProductAsync(ProductCreateDto input, Guid? parentId = null)
    {
        // 判断备件是否重复以及是否生成编码
        await CheckProductAsync(input);
        var entity = ObjectMapper.Map<ProductCreateDto, Product>(input);
        await _productManager.SetQrCodeAsync(entity);

        TryToSetId(entity);
        TryToSetTenantId(entity);

        // Only recursive calls pass parentId. A top-level call keeps whatever ParentId the mapping
        // produced from the input.
        if (parentId.HasValue)
        {
            entity.ParentId = parentId.Value;
        }
        // The unit check comes after mapping but before the insert, so an unknown unit Id throws
        // before this product is written.
        if (!await _unitRepository.AnyAsync(x => x.Id == input.Unit))
        {
            throw new UserFriendlyException("单位Id不存在", logLevel: LogLevel.Warning);
        }
        // autoSave persists the row and its Id before the children created below reference it as
        // their parent.
        entity = await _productRepository.InsertAsync(entity, autoSave: true);
        // The parent is notified whenever the new product has one, whether the ParentId came from
        // parentId or from the input itself.
        if (entity.ParentId.HasValue)
        {
            await LazyServiceProvider.LazyGetRequiredService<ILocalEventBus>().PublishAsync(new ProductParentIdChangedEvent { ParentId = entity.ParentId.Value });
        }

        if (!input.Children.IsNullOrEmpty())
        {
            foreach (var child in input.Children)
            {
                await CreateProductAsync(child, entity.Id);
            }
        }
        return entity;
    }

    /// <summary>
    /// Returns true when no stored product uses this code.
    /// </summary>
    private async Task<bool> CheckCodeIfCouldUsedAsync(string productCode)
    {
        return !await _productRepository.AnyAsync(x => x.ProductCode == productCode);
    }

    /// <summary>
    /// Takes a ProductEditDto, so both single-create dtos and batch rows can be passed in. Returns
    /// true when no stored product matches name, specification, supplier Id and factory Id
    /// together.
    /// </summary>
    private async Task<bool> CheckProductCouldCreatedAsync(ProductEditDto createDto)
    {
        if (await _productRepository.FirstOrDefaultAsync(x => x.Name == createDto.Name
          && x.Specification == createDto.Specification
          && x.SupplierId == createDto.SupplierId
          && x.ProductFactoryId == createDto.ProductFactoryId) == null)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Validates every row, links children to parents by code, then inserts every row that is still
    /// valid in one call. Rows with errors are skipped and reported rather than thrown. Only an
    /// unexpected exception aborts the batch, and it is rethrown as a UserFriendlyException
    /// carrying the original message.
    /// </summary>
    [Authorize("SparePartManagement.Products.Create")]
    [UnitOfWork]
    public async Task<ProductCreateBatchResultDto> CreateBatchAsync(ProductCreateBatchDto input)
    {
        // Maps a reported row to its message. TryAdd keeps only the first message for a row, so a
        // row that fails several checks reports the earliest one. For example, Products[2] is
        // reported under key 5.
        var errorsToUser = new Dictionary<int, string>(); //Row索引从0开始，Row0为标题行 故第一条消息+3
        var productsToCreate = new List<Product>();

        for (int i = 0; i < input.Products.Count; i++)
        {
            try
            {
                var productCreateDto = input.Products[i];

                // 基础字段校验
                if (productCreateDto.ProductCode.IsNullOrWhiteSpace())
                {
                    errorsToUser.TryAdd(i + 3, "产品编码不能为空！");
                }

                // Counts over the whole input, so both copies of a repeated code are flagged. Two
                // blank codes also match each other, but their key already holds the empty-code
                // message. Each row scans the full list, so this work grows with the square of the
                // row count.
                if (input.Products.Count(x => x.ProductCode == productCreateDto.ProductCode) >= 2)
                {
                    errorsToUser.TryAdd(i + 3, "产品编码在该文件重复！");
                }

                if (!await CheckCodeIfCouldUsedAsync(productCreateDto.ProductCode))
                {
                    errorsToUser.TryAdd(i + 3, "产品编码已被使用！"); //产品编码已被使用
                }

                if (!await CheckProductCouldCreatedAsync(productCreateDto))
                {
                    errorsToUser.TryAdd(i + 3, "相同名称规格厂家供应商的产品已存在！"); //相同名称规格厂家供应商的产品已存在
                }

                // Only Guid.Empty is rejected here. Unlike CreateProductAsync, the unit Id is not
                // looked up in the repository.
                if (productCreateDto.Unit == Guid.Empty)
                {
                    errorsToUser.TryAdd(i + 3, "单位不存在,请重新选择");
                }

                // Every row is mapped and given an Id, even one that already failed. The Id has to
                // exist now so that children in the same batch can point to it before anything is
                // inserted.
                var product = ObjectMapper.Map<ProductCreateBatchItemDto, Product>(productCreateDto);
                TryToSetId(product);
                await _productManager.SetQrCodeAsync(product);

                // A row joins the insert list only if no error has been recorded under its key.
                if (!errorsToUser.Any(x => x.Key == i + 3))
                {
                    productsToCreate.Add(product);
                    productCreateDto = null;
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                throw new UserFriendlyException(ex.Message, logLevel: LogLevel.Warning);
            }
        }


        // This second pass resolves each row's ParentCode. It looks first among the products
        // waiting to be inserted, then among stored products.
        for (int i = 0; i < input.Products.Count; i++)
        {
            var child = input.Products[i];
            if (child.ParentCode.IsNullOrWhiteSpace())
            {
                continue;
            }
            // Holds the pending product that carries this row's own code. It is null when the row
            // failed validation, and then nothing is linked.
            var parent = productsToCreate.FirstOrDefault(x => x.ProductCode == child.ProductCode);
            var parentToCreate = productsToCreate.FirstOrDefault(x => x.ProductCode == child.ParentCode);
            if (parentToCreate == null)
            {
                parentToCreate = await _productRepository.FindByCodeAsync(child.ParentCode);
            }

            // An unknown parent code reports an error and drops the row's product from the insert
            // list. List.Remove returns false when the argument is null or absent. For example,
            // Products[1] with a ParentCode found in neither the file nor the database gets a
            // message under key 4.
            if (parentToCreate == null)
            {
                errorsToUser.TryAdd(i + 3, $"父级编码{child.ParentCode}未找到！");
                productsToCreate.Remove(parent);
            }
            else if (parent != null)
            {
                // A parent waiting in this batch already carries its Id from TryToSetId, so the
                // link holds before either row is saved.
                parent.ParentId = parentToCreate.Id;
            }
        }
        await _productRepository.InsertManyAsync(productsToCreate, autoSave: true);
        // Publishes one event per distinct parent, after the insert. A parent that gains five new
        // children is notified once.
        foreach (var parentId in productsToCreate.Where(x => x.ParentId.HasValue).Select(x => x.ParentId.Value).Distinct())
        {
            await LazyServiceProvider.LazyGetRequiredService<ILocalEventBus>().PublishAsync(new ProductParentIdChangedEvent { ParentId = parentId });
        }

        // The result is built from the error map alone.
        return new ProductCreateBatchResultDto(errorsToUser);
    }

    [Authorize("SparePartManagement.Products.Delete")]
    [UnitOfWork]
    public virtual async Task DeleteAsync(Guid id)
    {
        // The deletion check runs first, so a refused deletion throws before anything is read or
        // removed.
        await _productManager.CheckDeletionAsync(id);

        var product = await _productRepository.FirstOrDefaultAsync(x => x.Id == id);
        // The parent Id is captured before the delete so that the former parent can be notified
        // afterwards. A product that is not found yields null, and no event is published.
        Guid? _parentId = product?.ParentId;

        await _productRepository.DeleteAsync(id);

        if (_parentId.HasValue)
        {
            await LazyServiceProvider.LazyGetRequiredService<ILocalEventBus>().PublishAsync(new ProductParentIdChangedEvent { ParentId = _parentId.Value });
        }
    }

    [UnitOfWork]
    public override async Task DeleteBatchAsync(DeleteBatchDto input)
    {
        // Ids are deleted one by one in input order. If one deletion throws, the ids after it are
        // not attempted.
        foreach (var id in input.Ids)
        {
            await DeleteAsync(id);
        }
    }

    [Authorize("SparePartManagement.Products.Edit")]
    public virtual async Task<ProductDto> UpdateAsync(Guid id, ProductUpdateDto input)
    {
        var entity = await _productRepository.GetAsync(id);

        var localeventBus = LazyServiceProvider.LazyGetRequiredService<ILocalEventBus>();
        // Notifies both the old and the new parent when the ParentId differs. Moving from none to
        // P notifies only P, moving from P to none notifies only P, and moving from P to Q
        // notifies both. These events are published before the new values are copied and saved.
        if (entity.ParentId != input.ParentId)
        {
            if (entity.ParentId.HasValue)
            {
                await localeventBus.PublishAsync(new ProductParentIdChangedEvent { ParentId = entity.ParentId.Value });
            }
            if (input.ParentId.HasValue)
            {
                await localeventBus.PublishAsync(new ProductParentIdChangedEvent { ParentId = input.ParentId.Value });
            }
        }

        entity = await UpdateProductAsync(input, entity);
        return ObjectMapper.Map<Product, ProductDto>(entity);
    }

    /// <summary>
    /// Checks for a clashing product, passing the entity's own Id to the manager. It then copies
    /// the input onto the entity, refreshes the QR code and walks input.Children. Children with an
    /// Id are updated in place. Children without one are created through the full create path,
    /// including code generation and the duplicate checks. Stored children left out of the list are
    /// not touched, and moving a child under this parent publishes no event.
    /// </summary>
    private async Task<Product> UpdateProductAsync(ProductUpdateDto input, Product entity)
    {
        await _productManager.CheckProductAsync(input.Name, input.Specification, input.SupplierId, input.ProductFactoryId, entity.Id);

        ObjectMapper.Map(input, entity);

        await _productManager.SetQrCodeAsync(entity);

        if (!input.Children.IsNullOrEmpty())
        {
            // The count covers both existing and new entries in input.Children. It is left
            // unchanged when Children is null or empty.
            entity.SetChildCount(input.Children.Count());
            foreach (var child in input.Children)
            {
                if (child.Id.HasValue)
                {
                    var childEntity = await _productRepository.GetAsync(child.Id.Value);
                    // Set before the recursive call so that the child's own mapping writes this
                    // parent's Id onto the child entity.
                    child.ParentId = entity.Id;
                    await UpdateProductAsync(child, childEntity);
                }
                else
                {
                    var childCreateDto = ObjectMapper.Map<ProductUpdateDto, ProductCreateDto>(child);
                    await CreateProductAsync(childCreateDto, entity.Id);
                }
            }
        }

        // autoSave persists the parent only after all of its children have been handled.
        return await _productRepository.UpdateAsync(entity, autoSave: true);
    }

    public virtual async Task<ProductDto> GetAsync(Guid id)
    {
        var dto = ObjectMapper.Map<Product, ProductDto>(await _productRepository.GetAsync(id));
        // Product.Unit holds a unit Id as text. A value that does not parse leaves UnitId as
        // Guid.Empty before the lookup.
        Guid.TryParse(dto.Unit, out Guid UnitId);
        // ProjectTo uses the AutoMapper configuration to build the select, so only UnitDto's
        // mapped columns are read.
        dto.UnitDto = (await _unitRepository.GetQueryableAsync()).ProjectTo<UnitDto>(ObjectMapper.GetMapper().ConfigurationProvider).FirstOrDefault(x => x.Id == UnitId);
        var result = await CheckProductIsMustReturnedAsync(id);
        dto.IsMustReturned = result.IsMustReturned;
        return dto;
    }

    public virtual async Task<PagedResultDto<ProductWithNavigationPropertiesDto>> GetListAsync(GetProductsInput input)
    {
        // int.Parse throws when the setting is absent or is not an integer. For example, a value
        // of 30 puts the close-expiry point 30 days after Clock.Now.
        int closeExpiredDay = int.Parse(_configuration["ProductExpired:CloseExpireDay"]);
        var _closeTime = Clock.Now.AddDays(closeExpiredDay);

        // The count and the page use the same filters, so TotalCount matches the items. Only the
        // list call receives sorting and paging.
        var totalCount = await _productRepository.GetCountWithNavigationPropertiesAsync(
            input.FilterText, input.Name, input.Specification, input.SingleLimitMin, input.SingleLimitMax, input.WarrantyMin, input.WarrantyMax, input.WarrantyType,
            input.IsMustReturned, input.IsSupportScanning, input.ProductCode, input.SupplierId, input.ProductCategoryId, input.ProductFactoryId, input.Ids, input.IgnoreEmptyStock, input.RoomId, input.RoomAreaId, input.IsExpired, input.IsCloseExpired);
        var items = await _productRepository.GetListWithNavigationPropertiesAsync(
            input.FilterText, input.Name, input.Specification, input.SingleLimitMin, input.SingleLimitMax, input.WarrantyMin, input.WarrantyMax, input.WarrantyType,
            input.IsMustReturned, input.IsSupportScanning, input.ProductCode, input.SupplierId, input.ProductCategoryId, input.ProductFactoryId, input.Ids, input.IgnoreEmptyStock, input.RoomId, input.RoomAreaId, input.IsExpired, input.IsCloseExpired, input.Sorting, input.MaxResultCount, input.SkipCount);

        var itemDtos = ObjectMapper.Map<List<ProductWithNavigationProperties>, List<ProductWithNavigationPropertiesDto>>(items);
        // Each item makes one must-return lookup and one SKU query, so a page of 20 products makes
        // 40 further calls.
        foreach (var item in itemDtos)
        {
            var isMustReturnedResult = await CheckProductIsMustReturnedAsync(item.Product.Id);
            item.Product.IsMustReturned = isMustReturnedResult.IsMustReturned;
            var skus = await _productSkuRepository.GetListAsync(x => x.ProductId == item.Product.Id);
            item.Skus = ObjectMapper.Map<List<ProductSku>, List<ProductSkuDto>>(skus);
            foreach (var sku in item.Skus)
            {
                // Each SKU receives the close-expiry point and the current time, and sets its own
                // expiry state from them.
                sku.SetExpired(_closeTime, Clock.Now);
            }
        }
        return new PagedResultDto<ProductWithNavigationPropertiesDto>
        {
            TotalCount = totalCount,
            Items = itemDtos
        };
    }

    public virtual async Task<ProductWithNavigationPropertiesDto> GetWithNavigationPropertiesAsync(Guid id)
    {
        var productWithNavigationProperties = ObjectMapper.Map<ProductWithNavigationProperties, ProductWithNavigationPropertiesDto>(await _productRepository.GetWithNavigationPropertiesAsync(id));
        var isMustReturnedResult = await CheckProductIsMustReturnedAsync(id);
        //判断是否是物品备件
        productWithNavigationProperties.Product.IsMustReturned = isMustReturnedResult.IsMustReturned;

        return productWithNavigationProperties;
    }

    public virtual async Task<PagedResultDto<LookupDto<Guid?>>> GetSupplierLookupAsync(LookupRequestDto input)
    {
        // The name filter applies only when Filter is not blank. The count is taken over the
        // filtered query without paging, so TotalCount counts every match while Items holds a
        // single page.
        var query = (await _supplierRepository.GetQueryableAsync())
            .WhereIf(
                !string.IsNullOrWhiteSpace(input.Filter),
                x => x.SupplierName != null && x.SupplierName.Contains(input.Filter));
        var lookupData = await query.PageBy(input.SkipCount, input.MaxResultCount).ToDynamicListAsync<Supplier>();
        var totalCount = query.Count();
        return new PagedResultDto<LookupDto<Guid?>>
        {
            TotalCount = totalCount,
            Items = ObjectMapper.Map<List<Supplier>, List<LookupDto<Guid?>>>(lookupData)
        };
    }

    public virtual async Task<PagedResultDto<LookupDto<Guid?>>> GetProductCategoryLookupAsync(LookupRequestDto input)
    {
        // Follows the same pattern as the supplier lookup, filtering on category Name.
        var query = (await _productCategoryRepository.GetQueryableAsync())
            .WhereIf(
                !string.IsNullOrWhiteSpace(input.Filter),
                x => x.Name != null && x.Name.Contains(input.Filter));
        var lookupData = await query.PageBy(input.SkipCount, input.MaxResultCount).ToDynamicListAsync<ProductCategory>();
        var totalCount = query.Count();
        return new PagedResultDto<LookupDto<Guid?>>
        {
            TotalCount = totalCount,
            Items = ObjectMapper.Map<List<ProductCategory>, List<LookupDto<Guid?>>>(lookupData)
        };
    }

    public virtual async Task<PagedResultDto<LookupDto<Guid?>>> GetProductFactoryLookupAsync(LookupRequestDto input)
    {
        // Follows the same pattern as the supplier lookup, filtering on FactoryName.
        var query = (await _productFactoryRepository.GetQueryableAsync())
            .WhereIf(
                !string.IsNullOrWhiteSpace(input.Filter),
                x => x.FactoryName != null && x.FactoryName.Contains(input.Filter));
        var lookupData = await query.PageBy(input.SkipCount, input.MaxResultCount).ToDynamicListAsync<ProductFactory>();
        var totalCount = query.Count();
        return new PagedResultDto<LookupDto<Guid?>>
        {
            TotalCount = totalCount,
            Items = ObjectMapper.Map<List<ProductFactory>, List<LookupDto<Guid?>>>(lookupData)
        };
    }

    public async Task<ListResultDto<ProductStockWithRoomDto>> GetProductStockInRoomsAsync(GetProductStockInRoomsInput input)
    {
        // Returns the stock of one product in the requested rooms, mapped straight to dtos.
        var stocks = await _productRepository.GetProductStockInRoomsAsync(input.ProductId, input.RoomIds);
        return new ListResultDto<ProductStockWithRoomDto>(ObjectMapper.Map<List<ProductStockWithRoom>, List<ProductStockWithRoomDto>>(stocks));
    }

    [Microsoft.AspNetCore.Authorization.AllowAnonymous]
    public async Task<IRemoteStreamContent> DownloadListWithFormsAsync(DownloadListWithFormsDto input)
    {
        // The request passes only if its token is still in the cache and the stored value equals
        // it. Tokens come from GetDownloadTokenAsync and expire 30 seconds after they are issued.
        var cacheItem = await _excelDownloadTokenCache.GetAsync(input.DownloadToken);
        if (cacheItem == null || input.DownloadToken != cacheItem.Token)
        {
            throw new AbpAuthorizationException("Invalid download token: " + input.DownloadToken);
        }

        // roomName stays null when no room was chosen or the Id is not found. Column 1 then shows
        // 所有仓库, and the file name has an empty segment between the two dashes.
        string roomName = null;
        if (input.RoomId.HasValue)
        {
            var room = await _storeRoomRepository.FindAsync(input.RoomId.Value, includeDetails: false);
            roomName = room?.Name;
        }
        // Uses the same filters as GetListWithFormsAsync, with the input's own sorting and paging.
        var productsWithForms = await _productRepository.GetListWithFormsAsync(
                ((DateTime?)input.Begin).Begin(), ((DateTime?)input.End).End(),
                input.RoomId, input.RoomAreaId,
                input.FilterText, input.Name, input.Specification, input.SingleLimitMin, input.SingleLimitMax, input.WarrantyMin, input.WarrantyMax, input.WarrantyType,
                input.IsMustReturned, input.IsSupportScanning, input.ProductCode, input.SupplierId, input.ProductCategoryId, input.ProductFactoryId,
                input.Ids, input.IgnoreEmptyStock, input.WithDetails, input.Sorting, input.SkipCount, input.MaxResultCount
                );

        var productsWithFormsDtos = ObjectMapper.Map<List<ProductWithForms>, List<ProductWithFormsDto>>(productsWithForms)!;

        //保存文件            
        var tempFolder = Path.Combine(LazyServiceProvider.LazyGetRequiredService<IHostEnvironment>().ContentRootPath, "tmp");
        // The workbook is written to a file named with a fresh Guid under the content root's tmp
        // folder, so concurrent exports do not share a file.
        DirectoryHelper.CreateIfNotExists(tempFolder);
        var fileName = Path.Combine(tempFolder, GuidGenerator.Create().ToString());
        FileHelper.DeleteIfExists(fileName);
        using (ExcelPackage package = new ExcelPackage())
        {
            // 添加一个工作表
            string sheetName = "库存明细";
            ExcelWorksheet worksheet = package.Workbook.Worksheets.Add(sheetName);
            package.Workbook.Worksheets.MoveToStart(sheetName);

            // 添加列头
            worksheet.Cells[1, 1].Value = "当前仓库";
            worksheet.Cells[1, 2].Value = "备件名称";
            worksheet.Cells[1, 3].Value = "备件编号";
            worksheet.Cells[1, 4].Value = "品牌";
            worksheet.Cells[1, 5].Value = "备件类别";
            worksheet.Cells[1, 6].Value = "参考价(￥)";
            worksheet.Cells[1, 7].Value = "保质期";
            worksheet.Cells[1, 8].Value = "入库数量";
            worksheet.Cells[1, 9].Value = "出库数量";
            worksheet.Cells[1, 10].Value = "库存总数";

            // 设置列头样式
            worksheet.Cells[1, 1].Style.Font.Bold = true;
            worksheet.Cells[1, 2].Style.Font.Bold = true;
            worksheet.Cells[1, 3].Style.Font.Bold = true;
            worksheet.Cells[1, 4].Style.Font.Bold = true;
            worksheet.Cells[1, 5].Style.Font.Bold = true;
            worksheet.Cells[1, 6].Style.Font.Bold = true;
            worksheet.Cells[1, 7].Style.Font.Bold = true;
            worksheet.Cells[1, 8].Style.Font.Bold = true;
            worksheet.Cells[1, 9].Style.Font.Bold = true;
            worksheet.Cells[1, 10].Style.Font.Bold = true;

            // 填充数据
            var unitNames = (await _unitRepository.GetQueryableAsync()).ToDictionary(x => x.Id.ToString(), x => x.UnitName);
            for (int i = 0; i < productsWithFormsDtos.Count; i++)
            {
                var productsWithForm = productsWithFormsDtos[i];
                var unitName = unitNames.GetValueOrDefault(productsWithForm.Product.Unit ?? ""); // Product.Unit存的是单位Id
                string warranty = "";
                if (productsWithForm.Product.Warranty.HasValue)
                {
                    // Produces the number followed directly by WarrantyType's string form. A
                    // product without a warranty gets an empty cell.
                    warranty = $"{productsWithForm.Product.Warranty.Value.ToString()}{productsWithForm.Product.WarrantyType.ToString()}";
                }
                // Row 1 holds the headers, so item i is written to row i + 2. For example, the
                // first item goes to row 2.
                worksheet.Cells[i + 1 + 1, 1].Value = roomName??"所有仓库";
                worksheet.Cells[i + 1 + 1, 2].Value = productsWithForm.Product.Name;
                worksheet.Cells[i + 1 + 1, 3].Value = productsWithForm.Product.ProductCode;
                worksheet.Cells[i + 1 + 1, 4].Value = productsWithForm.ProductFactory?.FactoryName;
                worksheet.Cells[i + 1 + 1, 5].Value = productsWithForm.ProductCategory?.DisplayName;
                worksheet.Cells[i + 1 + 1, 6].Value = productsWithForm.Product.Price;
                worksheet.Cells[i + 1 + 1, 6].Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;
                worksheet.Cells[i + 1 + 1, 7].Value = warranty;
                worksheet.Cells[i + 1 + 1, 7].Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;
                worksheet.Cells[i + 1 + 1, 8].Value = productsWithForm.InStoreCount.GetValueOrDefault() + " " + unitName;
                worksheet.Cells[i + 1 + 1, 8].Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;
                worksheet.Cells[i + 1 + 1, 9].Value = productsWithForm.OutStoreCount.GetValueOrDefault() + " " + unitName;
                worksheet.Cells[i + 1 + 1, 9].Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;
                // Missing stock is shown as 0.00, and null in or out counts are shown as 0.
                worksheet.Cells[i + 1 + 1, 10].Value = (productsWithForm.Stock?.TotalQuantity ?? 0.00M) + " " + unitName;
                worksheet.Cells[i + 1 + 1, 10].Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;
            }
            package.SaveAs(new FileInfo(fileName));
        }

        // The saved workbook is read back into memory and the file is deleted before the stream is
        // returned.
        var content = await File.ReadAllBytesAsync(fileName).ConfigureAwait(false);
        FileHelper.DeleteIfExists(fileName);
        var memoryStream = new MemoryStream(content);
        return new RemoteStreamContent(memoryStream, $"库存明细-{roomName}-{Clock.Now.ToString("yyyy-MM-dd")}.xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
    }


    public async Task<PagedResultDto<ProductWithFormsDto>> GetListWithFormsAsync(GetListWithFormsRequestDto input)
    {
        // The count and the page share every filter. Begin and End go through the same Begin() and
        // End() conversions as in the stock download.
        var totalCount = await _productRepository.GetCountWithFormsAsync(
            ((DateTime?)input.Begin).Begin(), ((DateTime?)input.End).End(),
            input.RoomId, input.RoomAreaId,
            input.FilterText, input.Name, input.Specification, input.SingleLimitMin, input.SingleLimitMax, input.WarrantyMin, input.WarrantyMax, input.WarrantyType,
            input.IsMustReturned, input.IsSupportScanning, input.ProductCode, input.SupplierId, input.ProductCategoryId, input.ProductFactoryId,
            input.Ids, input.IgnoreEmptyStock
            );

        var productsWithForms = await _productRepository.GetListWithFormsAsync(
                ((DateTime?)input.Begin).Begin(), ((DateTime?)input.End).End(),
                input.RoomId, input.RoomAreaId,
                input.FilterText, input.Name, input.Specification, input.SingleLimitMin, input.SingleLimitMax, input.WarrantyMin, input.WarrantyMax, input.WarrantyType,
                input.IsMustReturned, input.IsSupportScanning, input.ProductCode, input.SupplierId, input.ProductCategoryId, input.ProductFactoryId,
                input.Ids, input.IgnoreEmptyStock, input.WithDetails, input.Sorting, input.SkipCount, input.MaxResultCount
                );

        var productsWithFormsDtos = ObjectMapper.Map<List<ProductWithForms>, List<ProductWithFormsDto>>(productsWithForms);

        return new PagedResultDto<ProductWithFormsDto>(totalCount, productsWithFormsDtos);
    }
    public async Task<PagedResultDto<StoreFormWithProductSnapshootDto>> GetFormsAsync(GetProductFormsRequestDto input)
    {
        // The count and the list get the same product, range, room and flag arguments, so the
        // total matches the pages.
        var totalCount = await _storeFormRepository.GetCountByProductAsync(input.ProductId, input.Begin, input.End, input.RoomId, true);
        var storeForms = await _storeFormRepository.GetListByProductAsync(input.ProductId, input.Begin, input.End, input.RoomId, true, input.Sorting, input.SkipCount, input.MaxResultCount);
        return new PagedResultDto<StoreFormWithProductSnapshootDto>(totalCount, ObjectMapper.Map<List<StoreFormWithProductSnapshoot>, List<StoreFormWithProductSnapshootDto>>(storeForms));
    }

    public async Task<CheckProductIsMustReturnedOutputDto> CheckProductIsMustReturnedAsync(Guid id)
    {
        // Wraps the manager's must-return decision for the product in the output dto.
        return new CheckProductIsMustReturnedOutputDto(await _productManager.IsMustReturnedAsync(id));
    }

    [UnitOfWork]
    public virtual async Task<ProductDto> AddQrCodesAsync(AddQrCodesInput input)
    {
        var product = await _productRepository.GetAsync(input.ProductId);
        // Each supplied code becomes a new ProductQrCode with a freshly generated Id. AddQrCode
        // decides what happens to a code the product already has.
        foreach (var qrCode in input.QrCodes)
        {
            product.AddQrCode(new ProductQrCode(GuidGenerator.Create(), product.Id, qrCode));
        }
        await _productRepository.UpdateAsync(product, autoSave: true);
        return ObjectMapper.Map<Product, ProductDto>(product);
    }

    [UnitOfWork]
    public virtual async Task<ProductDto> RemoveQrCodesAsync(RemoveQrCodesInput input)
    {
        var product = await _productRepository.GetAsync(input.ProductId);
        // Removal is by code value and is handled by RemoveQrCode. The aggregate is then saved
        // with autoSave.
        foreach (var qrCode in input.QrCodes)
        {
            product.RemoveQrCode(qrCode);
        }
        await _productRepository.UpdateAsync(product, autoSave: true);
        return ObjectMapper.Map<Product, ProductDto>(product);
    }
    public virtual async Task<ProductDto> GetByQrCodeAsync(string qrCode)
    {
        // Returns null when no product carries the code. The must-return lookup runs only when a
        // dto came back.
        var product = await _productRepository.FindByQrCodeAsync(qrCode);
        var dto = ObjectMapper.Map<Product, ProductDto>(product);
        if (dto != null)
        {
            var result = await CheckProductIsMustReturnedAsync(product.Id);
            dto.IsMustReturned = result.IsMustReturned;
        }
        return dto;
    }

    public virtual async Task<List<string>> GetQrCodesAsync(Guid id)
    {
        var product = await _productRepository.GetAsync(id);
        // Loads the QrCodes collection explicitly before reading it, since GetAsync is not asked
        // to include it.
        await _productRepository.EnsureCollectionLoadedAsync(product, x => x.QrCodes);
        return product.QrCodes.Select(x => x.QrCode).ToList();
    }

    /// <summary>
    /// 生成文件下载Token
    /// </summary>
    /// <returns></returns>
    public async Task<DownloadTokenResultDto> GetDownloadTokenAsync()
    {
        // The "N" format gives 32 hex digits without hyphens. The token is both the cache key and
        // the stored value that the download methods compare against. It lives 30 seconds from
        // issue.
        var token = Guid.NewGuid().ToString("N");
        await _excelDownloadTokenCache.SetAsync(
            token,
            new ProductExcelDownloadTokenCacheItem { Token = token },
            new DistributedCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = TimeSpan.FromSeconds(30)
            }
            );

        return new DownloadTokenResultDto
        {
            Token = token
        };
    }

    /// <summary>
    /// 导出备件数据Excel文件(产品查询页面)/产品数据
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    [Microsoft.AspNetCore.Authorization.AllowAnonymous]
    public virtual async Task<IRemoteStreamContent> GetListAsExcelFileAsync(ProductExcelDownloadDto input)
    {
        // Performs the same token check as the stock download.
        var downloadToken = await _excelDownloadTokenCache.GetAsync(input.DownloadToken);
        if (downloadToken == null || input.DownloadToken != downloadToken.Token)
        {
            throw new AbpAuthorizationException("Invalid download token: " + input.DownloadToken);
        }

        // Using int.MaxValue as the page size exports every matching product in one sheet.
        var query = await _productRepository.GetListAsync(input.FilterText, input.Name, input.Specification, input.SingleLimitMin, input.SingleLimitMax, input.WarrantyMin, input.WarrantyMax, input.WarrantyType,
            input.IsMustReturned, input.IsSupportScanning, input.ProductCode, input.SupplierId, input.ProductCategoryId, input.ProductFactoryId, input.Ids, input.IgnoreEmptyStock, input.Sorting, int.MaxValue
            );

        // Looks for the template under the process's current working directory, whereas
        // DownLoadTemplate reads it from the application base directory.
        var providerTemplatePath = Environment.CurrentDirectory;
        var templeteFilePath = Path.Combine(providerTemplatePath, "备件导入模板.xlsx");
        if (!File.Exists(templeteFilePath))
        {
            throw new UserFriendlyException("备件导入模板不存在！", logLevel: LogLevel.Warning);
        }

        var exportTempFolder = Path.Combine(providerTemplatePath, "temp");
        DirectoryHelper.CreateIfNotExists(exportTempFolder);
        var tempPath = Path.Combine(exportTempFolder, GuidGenerator.Create().ToString());
        try
        {
            // The template is copied to the temporary path, and the package then saves over that
            // copy, so the template file is left unchanged. If any step fails, the temporary file
            // is removed and the exception is rethrown.
            File.Copy(templeteFilePath, tempPath);
            using (var package = new ExcelPackage(new FileInfo(templeteFilePath)))
            {
                await SetSparepartsToExcel(package, query);
                package.SaveAs(new FileInfo(tempPath));
            }
        }
        catch (Exception ex)
        {
            FileHelper.DeleteIfExists(tempPath);
            Logger.LogException(ex);
            throw;
        }

        // The saved copy is read into memory and deleted before the stream is returned.
        var content = await File.ReadAllBytesAsync(tempPath).ConfigureAwait(false);
        FileHelper.DeleteIfExists(tempPath);
        var memoryStream = new MemoryStream(content);
        return new RemoteStreamContent(memoryStream, "Products.xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
    }

    /// <summary>
    /// 往模版中写入备件数据
    /// </summary>
    /// <param name="package"></param>
    /// <param name="items"></param>
    /// <param name="start"></param>
    /// <returns></returns>
    private async Task SetSparepartsToExcel(ExcelPackage package, List<Product> items, int start = 3)
    {
        // Writes one row per product, starting at row start (3 by default, below the template's
        // header rows) across columns 1 to 15. Units and parent products are loaded up front.
        // Categories, suppliers and factories are fetched on first use and kept in local lists, so
        // a repeated value is queried once.
        var worksheet = package.Workbook.Worksheets[0];
        // 修改Sheet名称
        worksheet.Name = "产品数据";
        List<NameValue> categories = new List<NameValue>();
        List<Supplier> suppliers = new List<Supplier>();
        List<ProductFactory> factories = new List<ProductFactory>();
        var units = (await _unitRepository.GetQueryableAsync()).ToDictionary(x => x.Id, x => x);
        // Parents are loaded in a single query so that column 3 can show each parent's code. A
        // parent that is not found leaves the cell empty.
        var _parentIds = items.Where(x => x.ParentId.HasValue).Select(x => x.ParentId.Value).Distinct();
        var _parentproducts = (await _productRepository.GetQueryableAsync()).Where(x => _parentIds.Contains(x.Id)).ToDictionary(x => x.Id, x => x);
        for (int i = 0; i < items.Count; i++)
        {
            var sparepart = items[i];
            var row = start + i;
            worksheet.Cells[row, 1].Value = sparepart.Name;
            worksheet.Cells[row, 2].Value = sparepart.ProductCode;
            if (sparepart.ParentId.HasValue && _parentproducts.ContainsKey(sparepart.ParentId.Value))
            {
                worksheet.Cells[row, 3].Value = _parentproducts[sparepart.ParentId.Value].ProductCode;
            };
            worksheet.Cells[row, 4].Value = sparepart.Specification;
            string? categoryPath = null;
            if (sparepart.ProductCategoryId.HasValue)
            {
                // The category cache is keyed by the Id string. Its value is the category chain
                // from GetParentListAsync, ordered by Code and joined with "/", so a chain A then
                // B becomes "A/B".
                var entity = categories.FirstOrDefault(x => x.Name == sparepart.ProductCategoryId.ToString());
                if (entity == null)
                {
                    var values = (await _productCategoryRepository.GetParentListAsync(sparepart.ProductCategoryId.Value)).OrderBy(x => x.Code).Select(x => x.Name).JoinAsString("/");
                    entity = new NameValue(sparepart.ProductCategoryId.ToString(), values);
                    categories.Add(entity);
                }
                categoryPath = entity.Value;
            }
            worksheet.Cells[row, 5].Value = categoryPath;
            // Checks the cached suppliers first and falls back to the repository. Found suppliers
            // are added to the list, so later rows with the same supplier skip the query. A
            // product with a null SupplierId never matches the list and queries the repository
            // each time.
            var supplier = suppliers.FirstOrDefault(c => c.Id == sparepart.SupplierId) ?? await _supplierRepository.FindAsync(x => x.Id == sparepart.SupplierId);
            if (supplier != null)
            {
                suppliers.AddIfNotContains(supplier); //添加到缓存的数据中
            }
            worksheet.Cells[row, 6].Value = supplier?.SupplierName;
            // Factories are cached and looked up the same way as suppliers.
            var productFactory = factories.FirstOrDefault(c => c.Id == sparepart.ProductFactoryId) ?? await _productFactoryRepository.FindAsync(x => x.Id == sparepart.ProductFactoryId);
            if (productFactory != null)
            {
                factories.AddIfNotContains(productFactory); //添加到缓存的数据中
            }
            worksheet.Cells[row, 7].Value = productFactory?.FactoryName;
            var unitValue = "";
            // Parses the unit the same way as GetAsync. An unparseable or unknown unit leaves the
            // cell empty.
            Guid.TryParse(sparepart.Unit, out Guid unitId);
            if (units.ContainsKey(unitId))
            {
                unitValue = units[unitId].UnitName;
            }
            worksheet.Cells[row, 8].Value = unitValue;
            // Only true prints 是. Both false and null print 否.
            worksheet.Cells[row, 9].Value = sparepart.IsMustReturned == true ? "是" : "否";
            worksheet.Cells[row, 10].Value = sparepart.IsSupportScanning ? "是" : "否";
            worksheet.Cells[row, 11].Value = sparepart.MinStock;
            worksheet.Cells[row, 12].Value = sparepart.MaxStock;
            worksheet.Cells[row, 13].Value = sparepart.MinStockOfUnit;
            worksheet.Cells[row, 14].Value = sparepart.Remark;
            worksheet.Cells[row, 15].Value = sparepart.Remark;
        }
        await Task.CompletedTask.ConfigureAwait(false);
    }

    /// <summary>
    /// 获取子备件列表
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    public virtual async Task<ListResultDto<ProductDto>> GetChildrenAsync(GetChildrenProductDto input)
    {
        // Returns the repository's children of the given parent, mapped as stored.
        var entities = await _productRepository.GetChildrenAsync(input.ParentId);
        return new ListResultDto<ProductDto>(ObjectMapper.Map<List<Product>, List<ProductDto>>(entities));
    }

    /// <summary>
    /// 获取子备件在某个房间的库存
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    public async Task<ListResultDto<ProductStockWithRoomDto>> GetChildrenProductStockInRoomAreaAsync(GetChildrenProductStockInRoomAreaInput input)
    {
        // Returns the children's stock in the given room area, mapped straight to dtos.
        var stocks = await _productRepository.GetChildrenProductStockInRoomAreaAsync(input.ParentProductId, input.RoomAreaId);
        return new ListResultDto<ProductStockWithRoomDto>(ObjectMapper.Map<List<ProductStockWithRoom>, List<ProductStockWithRoomDto>>(stocks));

    }

    /// <summary>
    /// 更新库存预警数
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    public async Task UpdateMinStockAsync(UpdateMinStockDto input)
    {
        // A product that is not found is logged as a warning and the call returns, so the caller
        // sees no error.
        var product = await _productRepository.FindAsync(input.ProductId);
        if (product == null)
        {
            Logger.LogWarning($"没有找到Id：{input.ProductId}对应的备件信息");
            return;
        }
        product.MinStock = input.MinStockAmount;
        // There is no autoSave, so the change is written when the surrounding unit of work saves.
        await _productRepository.UpdateAsync(product);
    }

    public async Task<PagedResultDto<ProductWithDetailsDto>> GetListWithDetailsAsync(GetListWithDetailsInput input)
    {
        // The count and the page share every filter, including the store-form operation time
        // window. Only the list call receives sorting and paging.
        var count = await _productRepository.GetCountWithDetailsAsync(
            input.FilterText, input.Name, input.Specification, input.SingleLimitMin, input.SingleLimitMax, input.WarrantyMin, input.WarrantyMax, input.WarrantyType,
            input.IsMustReturned, input.IsSupportScanning, input.ProductCode, input.SupplierId, input.ProductCategoryId, input.ProductFactoryId, input.Ids, input.IgnoreEmptyStock, input.IncludeStocks, input.RoomId, input.RoomAreaId,
            input.IncludeStoreFromCount, input.StoreFromOperationBeginTime, input.StoreFromOperationEndTime
        );
        var products = await _productRepository.GetListWithDetailsAsync(
            input.FilterText, input.Name, input.Specification, input.SingleLimitMin, input.SingleLimitMax, input.WarrantyMin, input.WarrantyMax, input.WarrantyType,
            input.IsMustReturned, input.IsSupportScanning, input.ProductCode, input.SupplierId, input.ProductCategoryId, input.ProductFactoryId, input.Ids, input.IgnoreEmptyStock, input.IncludeStocks, input.RoomId, input.RoomAreaId,
            input.IncludeStoreFromCount, input.StoreFromOperationBeginTime, input.StoreFromOperationEndTime,
            input.Sorting, input.MaxResultCount, input.SkipCount
        );
        return new PagedResultDto<ProductWithDetailsDto>(count, ObjectMapper.Map<List<ProductWithDetails>, List<ProductWithDetailsDto>>(products));
    }

    public async Task<PagedResultDto<ProductWithSkuDto>> GetListWithSkuAsync(GetProductsInput input)
    {
        // Follows the same count-then-page pattern, with room and room-area filters.
        var count = await _productRepository.GetCountWithSkuAsync(
            input.FilterText, input.Name, input.Specification, input.SingleLimitMin, input.SingleLimitMax, input.WarrantyMin, input.WarrantyMax, input.WarrantyType,
            input.IsMustReturned, input.IsSupportScanning, input.ProductCode, input.SupplierId, input.ProductCategoryId, input.ProductFactoryId, input.Ids, input.IgnoreEmptyStock, input.RoomId, input.RoomAreaId);
        var products = await _productRepository.GetListWithSkuAsync(
            input.FilterText, input.Name, input.Specification, input.SingleLimitMin, input.SingleLimitMax, input.WarrantyMin, input.WarrantyMax, input.WarrantyType,
            input.IsMustReturned, input.IsSupportScanning, input.ProductCode, input.SupplierId, input.ProductCategoryId, input.ProductFactoryId, input.Ids, input.IgnoreEmptyStock, input.RoomId, input.RoomAreaId,
            input.Sorting, input.MaxResultCount, input.SkipCount
        );
        return new PagedResultDto<ProductWithSkuDto>(count, ObjectMapper.Map<List<ProductWithSkuModel>, List<ProductWithSkuDto>>(products));
    }

    public async Task<(byte[], string)> DownLoadTemplate()
    {
        // Reads the import template from the application base directory and adds dropdowns for the
        // category, supplier, factory and unit columns. It returns the workbook bytes and the file
        // name, and the file on disk is only read.
        var providerTemplatePath = AppDomain.CurrentDomain.BaseDirectory;
        var fileName = "备件导入模板.xlsx";
        var path = Path.Combine(providerTemplatePath, fileName);
        var query = new GetAllProductCategoriesInput()
        {
            LoadChildren = true,
            Recursive = true,
        };
        var _dtos = await _productCategoriesAppService.GetListAllAsync(query);
        // Names are made distinct so that each supplier or factory appears once in its dropdown.
        var _supplier = (await _supplierRepository.GetQueryableAsync()).Select(x => x.SupplierName).Distinct().ToList();
        var _factory = (await _productFactoryRepository.GetQueryableAsync()).Select(x => x.FactoryName).Distinct().ToList();
        using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read))
        using (var workbook = new XSSFWorkbook(file, false))
        {
            int index = 1;
            var _units = await _unitRepository.GetQueryableAsync();
            var units = _units.ToDictionary(x => x.Id, x => x);
            // Holds the Ids of units that some other unit names as its parent.
            var _parentIds = (await _unitRepository.GetQueryableAsync()).Where(x => x.ParentUnitId.HasValue).Select(x => x.ParentUnitId.Value).Distinct().ToDictionary(x => x, x => x);
            var unitOptions = new List<string>();
            // A unit whose parent is known is offered as a conversion; for example, parent 箱 with
            // Rate 12 and unit 个 gives "1箱=12个". Any other unit is listed by name only when no
            // unit uses it as a parent. A base unit therefore appears only inside its children's
            // entries.
            foreach (var item in units)
            {
                if (item.Value.ParentUnitId.HasValue && units.ContainsKey(item.Value.ParentUnitId.Value))
                {
                    var parentUnit = units[item.Value.ParentUnitId.Value];
                    unitOptions.Add($"1{parentUnit.UnitName}={item.Value.Rate.ToString()}{item.Value.UnitName}");
                }
                else
                {
                    if (!_parentIds.ContainsKey(item.Key))
                    {
                        unitOptions.Add(item.Value.UnitName);
                    }
                };
            }

            List<string> values = new List<string>();
            // Lists each top-level name plus one "parent/child" entry per direct child. For
            // example, A with children B and C gives A, A/B and A/C. Deeper levels are not listed
            // here.
            for (int i = 0; i < _dtos.Items.Count; i++)
            {
                var dto = _dtos.Items[i];
                values.Add(dto.Name);
                index++;
                for (int j = 0; j < dto.Children.Count; j++)
                {
                    values.Add(_dtos.Items[i].Name + "/" + dto.Children[j].Name);
                    index++;
                }
            }
            var sheet = (XSSFSheet)workbook.GetSheetAt(0);
            // NPOI column indexes are zero-based, so 4 to 7 are the fifth to eighth columns.
            // SetSparepartsToExcel fills those columns with category, supplier, factory and unit.
            SetCellDropdownList(sheet, unitOptions.ToArray(), 7, 7);
            SetCellDropdownList(sheet, values.ToArray(), 4, 4); //备件类别
            SetCellDropdownList(sheet, _supplier.ToArray(), 5, 5); //供应商
            SetCellDropdownList(sheet, _factory.ToArray(), 6, 6); //厂家
            using (MemoryStream ms = new MemoryStream())
            {
                // The workbook is written to memory, and its bytes are returned with the file
                // name.
                workbook.Write(ms, false);
                return (ms.ToArray(), fileName);
            }
        }
    }

    public void SetCellDropdownList(XSSFSheet ws, string[] vals, int startCol, int endCol)
    {
        if (vals.Length == 0) return; //NPOI拒绝空的下拉列表
        // The address list covers zero-based rows 2 to 99999, which are sheet rows 3 to 100000 and
        // match the export's first data row. The list applies only to columns startCol to endCol.
        XSSFDataValidationHelper helper = new XSSFDataValidationHelper(ws);
        //设置行列数
        CellRangeAddressList addressList = new CellRangeAddressList(2, 99999, startCol, endCol);

        // Builds an explicit list constraint, so a cell accepts only one of the given strings.
        var constraint = helper.CreateExplicitListConstraint(vals);

        //绑定下拉框和作用区域
        var validation = helper.CreateValidation(constraint, addressList);

        //对sheet页生效
        validation.SuppressDropDownArrow = true;
        // Registers the validation on the sheet, which is what makes the dropdown appear in the
        // workbook.
        ws.AddValidationData(validation);
    }

    public async Task UpdateChildCount()
    {
        //跳过多租户
        using (_datafilter.Disable<IMultiTenant>())
        {
            // With the tenant filter off, loads products that have no parent across all tenants.
            // It publishes an event for each one, using the product's own Id as ParentId. Products
            // below the top level get no event of their own here. The filter is restored when the
            // using block ends.
            var _localEventBUs = LazyServiceProvider.LazyGetRequiredService<ILocalEventBus>();
            var query = await _productRepository.GetListAsync(x => x.ParentId == null);
            foreach (var product in query)
            {
                await _localEventBUs.PublishAsync(new ProductParentIdChangedEvent { ParentId = product.Id });
            }
        }
    }
}
