/*
 * Handles direct scrap requests: it creates a request with its item rows, reads one request or a
 * page of its items with product, room and shelf details, pages requests, lists store forms with
 * how much of each line has already been scrapped, and exports a page of items to an xlsx file.
 * Item reads inner-join items to product, room and shelf, so an item missing any of them is left
 * out. Store-form reads go through MapToGetOutPutDtoAsync, which sums scrap items from 审核通过
 * requests that point at the form and limits the remaining quantity to the SKU's stock. The export
 * reuses GetItemPage.
 */
using AutoMapper.QueryableExtensions;
using DataPipeline.Application.Contracts.Users;
using Jalrinix.AbpExtensions.Core.Extensions;
using Jalrinix.SparePartManagement;
using Jalrinix.SparePartManagement.DirectScraps;
using Jalrinix.SparePartManagement.ProductSkus;
using Jalrinix.SparePartManagement.Products;
using Jalrinix.SparePartManagement.StoreForms;
using Jalrinix.SparePartManagement.StoreRoomAreas;
using Jalrinix.SparePartManagement.StoreRooms;
using Jalrinix.SparePartManagement.Units;
using Jalrinix.SparePartManagement.Workflows;
using Jalrizo.Shared.Identity.Users;
using MiniExcelLibs;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.ObjectMapping;
namespace Jalrinix.SparePartManagement.Scrap
{
    public class DirectScrapAppService : SparePartManagementAppService
        , IDirectScrapAppService
    {
        private readonly IRepository<DirectScrap> _directScrapRepository;
        private readonly IRepository<DirectScrapItem> _directScrapItemRepository;
        private readonly IRepository<ProductSku> _productSkuRepository;
        private readonly IRepository<Product> _productRepistory;
        /// <summary>
        /// The custom store-form repository runs the filtered count, the filtered list and the
        /// single-form lookup, while the generic StoreForm repository below is only used to fetch
        /// return-form titles.
        /// </summary>
        private readonly IStoreFormRepository _storeFormARepository;
        private readonly IRepository<StoreRoom> _storeRoomRepository;
        private readonly IRepository<StoreRoomArea> _storeRoomAreaRepository;
        private readonly IHdUserAppService _hdUserAppService;
        private readonly IRepository<StoreForm> _storeFormRepository;
        private readonly IRepository<Unit> _unitRepository;
        /// <summary>
        /// Resolved lazily, and only used when a store form is mapped with loadDetails and has a
        /// creator id.
        /// </summary>
        protected IIdentityUserHelper IdentityUserHelper => LazyServiceProvider.LazyGetRequiredService<IIdentityUserHelper>();
        public DirectScrapAppService(IRepository<DirectScrap> directScrapRepository, IRepository<DirectScrapItem> directScrapItemRepository, IRepository<ProductSku> productSkuRepository, IRepository<Product> productRepistory, IRepository<StoreRoom> storeRoomRepository, IRepository<StoreRoomArea> storeRoomAreaRepository, IHdUserAppService hdUserAppService, IRepository<StoreForm> storeFormRepository, IStoreFormRepository storeFormARepository, IRepository<Unit> unitRepository)
        {
            _directScrapRepository = directScrapRepository;
            _directScrapItemRepository = directScrapItemRepository;
            _productSkuRepository = productSkuRepository;
            _productRepistory = productRepistory;
            _storeRoomRepository = storeRoomRepository;
            _storeRoomAreaRepository = storeRoomAreaRepository;
            _hdUserAppService = hdUserAppService;
            _storeFormRepository = storeFormRepository;
            _storeFormARepository = storeFormARepository;
            _unitRepository = unitRepository;
        }
        /// <summary>
        /// The header id is generated before any insert so every item can carry it as
        /// DirectScrapId. Each item's product and room always come from its SKU. Its shelf comes
        /// from the SKU when the SKU has one, and its store form comes from the item's own value
        /// when present, otherwise from the request's.
        /// </summary>
        public async Task Create(DirectScrapsCreateOrUpdateDto dto)
        {

            var _directScrap = new DirectScrap(GuidGenerator.Create())
            {
                Title = dto.Title,
                RequestOrganizationUnitId = dto.RequestOrganizationUnitId,
                ReturnInStoreFormId = dto.ReturnInStoreFormId
            };
            // Each item gets its own new id and is tied to the request's id, which already exists
            // in memory before either row is inserted; product, room and location come from its SKU.
            var skuIds = dto.Items.Select(x => x.ProductSkuId).ToList();
            // The indexer below throws KeyNotFoundException for any item whose SKU id is not
            // found, and this happens before anything is inserted. A SKU id that appears twice in
            // the items is fetched once, so building the dictionary does not clash on it.
            var skus = (await _productSkuRepository.GetListAsync(x => skuIds.Contains(x.Id))).ToDictionary(x => x.Id);
            List<DirectScrapItem> _items = dto.Items.Select(x =>
            {
                return new DirectScrapItem(GuidGenerator.Create())
                {
                    ProductSkuId = x.ProductSkuId,
                    ProductId = skus[x.ProductSkuId].ProductId,
                    RoomId = skus[x.ProductSkuId].RoomId,
                    ShelfId = skus[x.ProductSkuId].ShelfId ?? x.ShelfId,
                    StoreFormId = x.ReturnInStoreFormId ?? dto.ReturnInStoreFormId,
                    Money = x.Money,
                    DirectScrapId = _directScrap.Id,
                    Num = x.Num,
                    Remark = x.Remark
                };
            }).ToList();
            // Index follows the order of dto.Items (0, 1, 2, ...), and GetItemPage sorts by it.
            for (int c = 0; c < _items.Count(); c++)
            {
                _items[c].Index = c;
            }
            // The header is inserted before its items so that every item's DirectScrapId already
            // refers to a stored request.
            await _directScrapRepository.InsertAsync(_directScrap);
            await _directScrapItemRepository.InsertManyAsync(_items);
        }
        /// <summary>
        /// FirstAsync throws when no request has this id. Items are joined to product, room and
        /// shelf with inner joins, so an item whose product, room or shelf row is missing does not
        /// appear in Items.
        /// </summary>
        public async Task<DirectScrapsDto> GetById(Guid id)
        {
            var _scrap = await _directScrapRepository.FirstAsync(x => x.Id == id, true);

            var ProductQuery = await _productRepistory.GetQueryableAsync();
            var itemQueryable = from scrap in await _directScrapRepository.GetQueryableAsync()
                                join item in await _directScrapItemRepository.GetQueryableAsync() on scrap.Id equals item.DirectScrapId
                                where scrap.Id == id
                                select item;
            var queryable = from thingsForm in itemQueryable
                            join product in ProductQuery on thingsForm.ProductId equals product.Id
                            join room in await _storeRoomRepository.GetQueryableAsync() on thingsForm.RoomId equals room.Id
                            join roomArea in await _storeRoomAreaRepository.GetQueryableAsync() on thingsForm.ShelfId equals roomArea.Id
                            select new { thingsForm, product, room, roomArea };
            var queryResult = await AsyncExecuter.ToListAsync(queryable);
            var unitQueryable = await _unitRepository.GetQueryableAsync();
            // The requesting unit's display name falls back to "---" when no Unit matches
            // RequestOrganizationUnitId.
            var department = unitQueryable.Where(x => x.Id == _scrap.RequestOrganizationUnitId).FirstOrDefault();
            var unitDic = unitQueryable.ToDictionary(x => x.Id, x => x);
            return new DirectScrapsDto
            {
                Id = _scrap.Id,
                CreationTime = _scrap.CreationTime,
                Title = _scrap.Title,

                CreatorId = _scrap.CreatorId,
                CreatorName = "",
                ReturnInStoreFormId = _scrap.ReturnInStoreFormId,
                RequestOrganizationUnitId = _scrap.RequestOrganizationUnitId,
                RequestOrganizationUnitDisplayName = department != null ? department.DisplayName : "---",
                FlowStatus = _scrap.FlowStatus,
                Items = ObjectMapper.Map<List<DirectScrapsCreateItemEntityDto>, List<DirectScrapsCreateItemEntityDto>>(queryResult.Select(x =>
                    {
                        // Both ProductSkuNum and Num hold the item's scrap quantity, and the image
                        // URL falls back to "--" when the product's extra values have none.
                        return new DirectScrapsCreateItemEntityDto
                        {
                            Money = x.thingsForm.Money,
                            ReturnInStoreFormId = x.thingsForm.StoreFormId,
                            Index = x.thingsForm.Index,
                            Remark = x.thingsForm.Remark,
                            ProductSkuId = x.thingsForm.ProductSkuId,
                            ProductSkuNum = x.thingsForm.Num,
                            Num = x.thingsForm.Num,
                            ProductImageUrl = x.product.ExtraValues.GetItemString<ProductExtraValues>(ProductExtraValues.imageUrlKey) ?? "--",

                            ProductName = x.product.Name,
                            ProductNo = x.product.No,
                            FlowStatus = _scrap.FlowStatus,
                            RoomNo = x.room.No,
                            ShelfNo = x.roomArea.No,
                            RoomName = x.room.Name,
                            ShelfName = x.roomArea.Name,
                            RoomId = x.thingsForm.RoomId,
                            ShelfId = x.thingsForm.ShelfId,
                        };
                    }).ToList())
            };
        }



        /// <summary>
        /// Builds the same joined item query as GetById, counts the full set, then sorts by Index
        /// and applies the request's skip and take. Example: 25 joined items, skip 20 and page size
        /// 10 gives the items with Index 20 to 24 and TotalCount 25. Return-form titles are loaded
        /// only for the current page.
        /// </summary>
        public async Task<PagedResultDto<DirectScrapsCreateItemEntityDto>> GetItemPage(DirectScrapPageRequest req)
        {
            // Throws when the request id does not exist, before any item query runs.
            var _scrap = await _directScrapRepository.FirstAsync(x => x.Id == req.Id, true);

            var ProductQuery = await _productRepistory.GetQueryableAsync();
            var itemQueryable = from scrap in await _directScrapRepository.GetQueryableAsync()
                                join item in await _directScrapItemRepository.GetQueryableAsync() on scrap.Id equals item.DirectScrapId
                                where scrap.Id == req.Id
                                select item;
            var queryable = from thingsForm in itemQueryable
                            join product in ProductQuery on thingsForm.ProductId equals product.Id
                            join room in await _storeRoomRepository.GetQueryableAsync() on thingsForm.RoomId equals room.Id
                            join roomArea in await _storeRoomAreaRepository.GetQueryableAsync() on thingsForm.ShelfId equals roomArea.Id
                            select new { thingsForm, product, room, roomArea };
            var totalCount = await AsyncExecuter.CountAsync(queryable);
            var queryResult = await AsyncExecuter.ToListAsync(queryable.OrderBy(x => x.thingsForm.Index).PageBy(req));

            #region 申领单位

            // Every user is loaded so creator ids on this page can be turned into names.
            var users = await _hdUserAppService.GetAllList();

            var userDic = users.ToDictionary(x => x.Id, x => x);
            #endregion

            #region 归还单
            // Only the store-form ids on the current page are looked up, so the dictionary holds
            // at most one entry per distinct form on the page.
            var _returnFormIds = queryResult.Select(x => x.thingsForm.StoreFormId).ToList();
            var _returnq = await _storeFormRepository.GetQueryableAsync();
            var _returnForms = _returnq.Where(x => _returnFormIds.Contains(x.Id)).ToList();
            var _returnDic = _returnForms.ToDictionary(x => x.Id, x => x);
            #endregion
            return new PagedResultDto<DirectScrapsCreateItemEntityDto>
            {
                TotalCount = totalCount,
                Items = ObjectMapper.Map<List<DirectScrapsCreateItemEntityDto>, List<DirectScrapsCreateItemEntityDto>>(queryResult.Select(x =>
                {
                    // A return form that no longer exists leaves the title empty, and a creator who is
                    // not among the listed users shows as "--".
                    if (x.thingsForm.StoreFormId != null) x.thingsForm.ReturnInStoreFormTitle = _returnDic.GetValueOrDefault(x.thingsForm.StoreFormId.Value)?.Title;
                    if (x.thingsForm.CreatorId != null) x.thingsForm.CreatorName = userDic.GetValueOrDefault(x.thingsForm.CreatorId.Value)?.Name;
                    return new DirectScrapsCreateItemEntityDto
                    {
                        ReturnInStoreFormId = x.thingsForm.StoreFormId,
                        Index = x.thingsForm.Index,
                        ReturnInStoreFormTitle = x.thingsForm.ReturnInStoreFormTitle,
                        Remark = x.thingsForm.Remark,
                        ProductName = x.product.Name,
                        ProductSkuId = x.thingsForm.ProductSkuId,
                        ProductSkuNum = x.thingsForm.Num,
                        Num = x.thingsForm.Num,
                        ProductImageUrl = x.product.ExtraValues.GetItemString<ProductExtraValues>(ProductExtraValues.imageUrlKey) ?? "--",
                        ProductNo = x.product.No,
                        Money = x.thingsForm.Money,
                        FlowStatus = _scrap.FlowStatus,
                        RoomNo = x.room.No,
                        ShelfNo = x.roomArea.No,
                        RoomName = x.room.Name,
                        ShelfName = x.roomArea.Name,
                        CreatorId = x.thingsForm.CreatorId,
                        CreatorName = x.thingsForm.CreatorId != null ? userDic.GetValueOrDefault(x.thingsForm.CreatorId.Value)?.Name ?? "--" : "--",
                        CreationTime = x.thingsForm.CreationTime,
                        RoomId = x.thingsForm.RoomId,
                        ShelfId = x.thingsForm.ShelfId,
                    };
                }).ToList())
            };
        }

        /// <summary>
        /// Turns ReturnState into three nullable filters and passes the same filter values to both
        /// the count and the list query, so TotalCount matches the filtered set that Items is paged
        /// from. Each returned form is then mapped with its creator name and per-line scrap
        /// figures.
        /// </summary>
        public async Task<PagedResultDto<ScrapStoreFormDto>> GetListAsync(ScrapGetStoreFormsInput input)
        {
            SetReturnStateparams(input.ReturnState, out var isNeedReturn, out var isReturned, out bool? isReturnedMaterial);
            var totalCount = await _storeFormARepository.GetCountAsync(
                input.FilterText,
                input.Batch,
                input.RequestFormId,
                input.FormTypes,
                input.OperatorId,
                input.OperationTimeMin, input.OperationTimeMax,
                input.RoomId,
                input.OrganizationUnitId,
                isReturned,
                isNeedReturn,
                isReturnedMaterial,
                input.CreatorId,
                input.AssetCodes,
                input.DeviceId,
                false);

            var items = await _storeFormARepository.GetListAsync(
                input.FilterText,
                input.Batch,
                input.RequestFormId,
                input.FormTypes,
                    input.OperatorId,
                input.OperationTimeMin,
                input.OperationTimeMax,
                input.RoomId,
                input.OrganizationUnitId,
                isReturned,
                isNeedReturn,
                isReturnedMaterial,
                input.CreatorId,
                input.AssetCodes,
                input.DeviceId,
                false,
                input.Sorting,
                input.MaxResultCount,
                input.SkipCount,
                loadDetails: true);

            return new PagedResultDto<ScrapStoreFormDto>()
            {
                TotalCount = totalCount,
                Items = await MapToGetListDtoAsync(items)
            };
        }

        /// <summary>
        /// Forms are mapped one after another and keep the order the repository returned them in.
        /// Note that loadDetails defaults to true here but to false in MapToGetOutPutDtoAsync.
        /// </summary>
        private async Task<List<ScrapStoreFormDto>> MapToGetListDtoAsync(List<StoreForm> items, bool loadDetails = true)
        {
            var result = new List<ScrapStoreFormDto>();
            foreach (var item in items)
            {
                result.Add(await MapToGetOutPutDtoAsync(item, loadDetails));
            }
            return result;
        }

        /// <summary>
        /// Maps one store form and, for each of its lines, attaches the scrap items from 审核通过
        /// requests whose return form is this one and that share the line's SKU, along with the
        /// scrapped total, current stock and remaining scrappable quantity. The creator name is
        /// filled only when loadDetails is set, a creator id exists and the user is found.
        /// </summary>
        protected async Task<ScrapStoreFormDto> MapToGetOutPutDtoAsync(StoreForm entity, bool loadDetails = false)
        {
            var dto = ObjectMapper.Map<StoreForm, ScrapStoreFormDto>(entity);

            if (loadDetails)
            {
                if (dto.CreatorId.HasValue)
                {
                    var creator = await IdentityUserHelper.FindByIdAsync(dto.CreatorId.Value);
                    if (creator != null)
                    {
                        dto.CreatorName = creator.GetFullName();
                    }
                }
            }
            // The query is built and run again for each form mapped, restricted to requests
            // pointing at this form with status 审核通过.
            var scrapQueryable = (await _directScrapRepository.GetQueryableAsync()).Where(x => x.ReturnInStoreFormId == entity.Id && x.FlowStatus == FlowStatus.审核通过);
            var queryableItems = await _directScrapItemRepository.GetQueryableAsync();
            // ProjectTo maps the joined items to DTOs inside the query, so only the mapped columns
            // are read.
            var _items = (from d in scrapQueryable
                          join item in queryableItems on d.Id equals item.DirectScrapId
                          select item)
                          .ProjectTo<DirectScrapsCreateItemEntityDto>(ObjectMapper.GetMapper().ConfigurationProvider).ToList();

            // Worked example: a line with Num 10 and scrap items of 3 and 2 gives ScrapedCount 5
            // and a remainder of 5. With stock 4, CanScrapNum becomes 4. With no matching SKU,
            // stock counts as 0 and so does CanScrapNum. A remainder below zero, such as 10 - 12 =
            // -2, is never above the stock and is kept as it is.
            foreach (var item in dto.Items)
            {
                item.ScrapItems = _items.Where(x => x.ProductSkuId == item.ProductSkuId).Select(x =>
                {
                    // Every attached scrap item is marked 审核通过, the status its request was
                    // filtered on.
                    x.FlowStatus = FlowStatus.审核通过;
                    return x;
                }).ToList();
                // The SKU is fetched separately for each line of each form.
                var sku = (await _productSkuRepository.GetQueryableAsync()).FirstOrDefault(x => x.Id == item.ProductSkuId);
                var _diff = item.Num;
                item.ScrapedCount = 0;
                if (item.ScrapItems.Any())
                {
                    item.ScrapedCount = item.ScrapItems.Select(x => x.Num).Sum();
                    _diff = item.Num - item.ScrapItems.Select(x => x.Num).Sum();
                }
                if (sku == null) await Console.Out.WriteLineAsync();
                if (_diff > (sku?.Num ?? 0))
                {
                    _diff = sku?.Num ?? 0;
                }

                var _product = await _productRepistory.FirstOrDefaultAsync(x => x.Id == item.ProductId);
                item.ProductSku = ObjectMapper.Map<ProductSku, ProductSkuDto>(sku);
                // A missing SKU gives a current stock of 0, the same value used as the cap above.
                item.CurrentStock = sku?.Num ?? 0;
                item.CanScrapNum = _diff;
            }

            return dto;
        }
        /// <summary>
        /// 归还状态
        /// </summary>
        /// <param name="returnState"></param>
        /// <param name="isNeedReturn"></param>
        /// <param name="isReturned">已归还物品数量是否等于需要归还的物品数量</param>
        private void SetReturnStateparams(int returnState, out bool? isNeedReturn, out bool? isReturned, out bool? isReturnedMaterial)
        {
            // All three filters start as null, so any ReturnState other than 1 to 4 leaves them
            // all null. State 1 asks for forms that need return and are not returned, and state 2
            // for forms that need return and are returned. State 3 asks for not returned and
            // material not returned, and state 4 for material returned only.
            isNeedReturn = null;
            isReturned = null;
            isReturnedMaterial = null;
            if (returnState == 1)
            {
                isNeedReturn = true;
                isReturned = false;
            }
            if (returnState == 2)
            {
                isNeedReturn = true;
                isReturned = true;
            }
            if (returnState == 3)
            {
                isNeedReturn = null;
                isReturned = false;
                isReturnedMaterial = false;
            }
            if (returnState == 4)
            {
                isNeedReturn = null;
                isReturned = null;
                isReturnedMaterial = true;
            }
        }

        /// <summary>
        /// Optionally filters by creator, projects to DTOs in the query, then runs the count and
        /// the page synchronously on the same queryable. No OrderBy is applied before PageBy, so
        /// the order within a page is whatever the query yields.
        /// </summary>
        public async Task<PagedResultDto<DirectScrapsDto>> GetPage(DirectScrapPageRequest req)
        {
            var queryable =
                   (await _directScrapRepository.GetQueryableAsync()).WhereIf(req.CreateUserId.HasValue, x => x.CreatorId == req.CreateUserId)

                .ProjectTo<DirectScrapsDto>(ObjectMapper.GetMapper().ConfigurationProvider);

            var count = queryable.Count();
            var result = queryable.PageBy(req);

            return new PagedResultDto<DirectScrapsDto> { TotalCount = count, Items = result.ToList() };
        }

        /// <summary>
        /// GetAsync throws when no store form has this id. Otherwise the form is mapped with
        /// loadDetails, so the creator name is filled when the user is found.
        /// </summary>
        public async Task<ScrapStoreFormDto> GetByReturnId(Guid ReturnOrderId)
        {

            var returnForm = await _storeFormARepository.GetAsync(ReturnOrderId);

            return await MapToGetOutPutDtoAsync(returnForm, true);
        }

        /// <summary>
        /// Only the page that GetItemPage returns for this request is exported, not every item of
        /// the request. The file is written under a Temp folder beside the application's base
        /// directory with a new GUID name, and its full path is returned. Nothing here deletes it.
        /// </summary>
        public async Task<string> GetItemPageExport(DirectScrapPageRequest req)
        {
            var res = await GetItemPage(req);

            var tempDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Temp");
            // The folder is created on first use, since saving into a directory that does not
            // exist would fail.
            if (!Directory.Exists(tempDirectory))
            {
                Directory.CreateDirectory(tempDirectory);
            }

            string filePath = Path.Combine(tempDirectory, $"{Guid.NewGuid()}.xlsx");
            // The projection is lazy and is only enumerated when MiniExcel writes it. Position
            // joins room and shelf names, so a room named A with shelf 3 becomes "A/3". The audit
            // status uses the FlowStatus enum's description text.
            var values = res.Items.Select(x =>
            {
                return new ExportData
                {
                    AuditStatus = x.FlowStatus.GetDescription<FlowStatus>(false),
                    Fee = x.Money,
                    Reason = x.Remark,
                    Name = x.ProductName,
                    Position = $"{x.RoomName}/{x.ShelfName}",
                    Num = x.Num,
                    StartUserName = x.CreatorName,
                    StartTime = x.CreationTime,
                    RelatedOrders = x.ReturnInStoreFormTitle
                };
            }
            );
            // Each ExportData becomes one row of the sheet, and the call blocks until the whole
            // file is written.
            MiniExcel.SaveAs(filePath, values);
            return filePath;
        }
    }
}
