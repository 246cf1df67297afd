/*
 * Builds a usage report from product SKU snapshots whose creation time falls inside the requested
 * window. GetStatic loads the lookup lists once: store room areas, users, categories, organization
 * units and rooms. It then joins SKUs to their snapshots and summarizes that one in-memory list
 * three ways: by store room and area, by organization, and by user. Each summary row folds one
 * SKU's snapshots into totals and counts of non-negative and negative DiffValue entries, plus the
 * earliest and latest snapshot times. The constructor only stores the injected dependencies, and
 * GetEnums returns a fresh StatisticEnumDtos.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Jalrinix.Basals.BaseDatas;
using Jalrinix.SparePartManagement.Permissions;
using Jalrinix.SparePartManagement.ProductCategories;
using Jalrinix.SparePartManagement.ProductSkus;
using Jalrinix.SparePartManagement.Products;
using Jalrinix.SparePartManagement.RequestForms;
using Jalrinix.SparePartManagement.StoreForms;
using Jalrinix.SparePartManagement.StoreRooms;
using Jalrinix.SparePartManagement.Units;
using Jalrinix.Utility.Enums;
using Microsoft.Extensions.Logging;
using System.Linq;
using static Jalrinix.SparePartManagement.Permissions.SparePartManagementPermissions;
using Jalrinix.SparePartManagement.StoreRoomAreas;
using Volo.Abp.Domain.Repositories;
using DataPipeline.Application.Contracts.Users;

namespace Jalrinix.SparePartManagement.StoreStatistic
{

    public partial class StoreStatisticAppService : SparePartManagementAppService, IStoreStatisticAppService
    {
        private readonly IRepository<RequestForm> _requestformRepository;
        private readonly IRepository<StoreForm> _storeformRepository;
        private readonly IRepository<StoreFormItem> _storeFormItemRepository;
        private readonly ILogger<Exports.ExportAppService> _logger;
        private readonly IBaseDataAppService _baseDataAppService;
        private readonly IRepository<StoreRoom> _roomRepository;
        private readonly DataPipeline.Application.Contracts.OrgaizationUnits.IHdOrganizationUnitLookupAppService _hdOrganizationUnitLookupAppService;
        private readonly IRepository<Product> _productRepository;
        private readonly IRepository<ProductSku> _productSkuRepository;
        private readonly IRepository<StoreRoom> _storeRoomRepository;
        private readonly IRepository<ProductCategory> _productCategoryRepository;
        private readonly IRepository<StoreFormProductSnapshoot> _productFormSnapshootRepository;
        private readonly IRepository<StoreRoomArea> _storeRoomAreaRepository;
        private readonly IHdUserAppService _hdUserAppService;
        private readonly IRepository<StoreFormProductSkuSnapshoot> _productSkuSnapshootRepository;
        private readonly IRepository<Unit> _unitRepository;

        /// <summary>
        /// Only assigns the injected repositories and services to fields. No query or validation
        /// runs here, so a bad dependency shows up on first use in GetStatic.
        /// </summary>
        public StoreStatisticAppService(
          IRepository<RequestForm> requestformRepository,
            IRepository<StoreForm> storeformRepository,
            IRepository<StoreFormItem> storeFormItemRepository,
            ILogger<Exports.ExportAppService> logger,
            IBaseDataAppService baseDataAppService,
            IRepository<StoreRoom> roomRepository,
            DataPipeline.Application.Contracts.OrgaizationUnits.IHdOrganizationUnitLookupAppService hdOrganizationUnitLookupAppService,
            IRepository<Product> productRepository,
            IRepository<ProductSku> productSkuRepository,
            IRepository<StoreRoom> storeRoomRepository,
            IRepository<ProductCategory> productCategoryRepository,
            IRepository<StoreFormProductSnapshoot> productFormSnapshootRepository,
            IRepository<StoreRoomArea> storeRoomAreaRepository,
            IHdUserAppService hdUserAppService,
            IRepository<StoreFormProductSkuSnapshoot> productSkuSnapshootRepository,
            IRepository<Unit> unitRepository
            )
        {
            _requestformRepository = requestformRepository;
            _storeformRepository = storeformRepository;
            _storeFormItemRepository = storeFormItemRepository;
            _logger = logger;
            _baseDataAppService = baseDataAppService;
            _roomRepository = roomRepository;
            _hdOrganizationUnitLookupAppService = hdOrganizationUnitLookupAppService;
            _productRepository = productRepository;
            _productSkuRepository = productSkuRepository;
            _storeRoomRepository = storeRoomRepository;
            _productCategoryRepository = productCategoryRepository;
            _productFormSnapshootRepository = productFormSnapshootRepository;
            _storeRoomAreaRepository = storeRoomAreaRepository;
            _hdUserAppService = hdUserAppService;
            _productSkuSnapshootRepository = productSkuSnapshootRepository;
            _unitRepository = unitRepository;
        }

        /// <summary>
        /// 获取枚举集合
        /// </summary>
        /// <returns></returns>
        public StatisticEnumDtos GetEnums()
        {
            // Builds a new instance on every call and reads no state from this service or its
            // repositories.
            return new StatisticEnumDtos();
        }

        /// <summary>
        /// 获取统计数据
        /// </summary>
        /// <returns></returns>
        public async Task<FactoryData> GetStatic(StoreStatisticInputDto input)
        {
            // These lookup lists are fetched whole before any grouping. Every later name lookup is
            // an in-memory FirstOrDefault scan, so cost grows with list size times the number of
            // rows built.
            var roomAreaList = await _storeRoomAreaRepository.GetListAsync(x => true); //库房区域列表
            var usersList = await _hdUserAppService.GetUserLookUpAsync(); //人员库
            List<ProductCategory> productCategorys = await _productCategoryRepository.GetListAsync();
            var orgLookUp = await _hdOrganizationUnitLookupAppService.GetLookAsync();
            var roomList = await _roomRepository.GetListAsync(x => true); // 库房列表

            // Product is loaded with the SKU because each row reads
            // first.sku.Product.ProductCategoryId to find the category name.
            var skuQuery = await _productSkuRepository.WithDetailsAsync(x => x.Product);
            var skuSnapshotQuery = await _productSkuSnapshootRepository.GetQueryableAsync();
            // Both ends of the time window are inclusive. The creation-time ordering matters:
            // after grouping, First() in every group is the earliest snapshot. ToList runs the
            // query once, and all three summaries reuse this list.
            var skuSnapshot = (from sku in skuQuery
                               join skusnap in skuSnapshotQuery on sku.Id equals skusnap.ProductSkuId
                               where skusnap.CreationTime >= input.StartTime && skusnap.CreationTime <= input.EndTime
                               orderby skusnap.CreationTime
                               select new { sku, skusnap }).ToList();

            //库房
            var skuGroups = skuSnapshot
                .GroupBy(x => x.sku.Id)
                .ToDictionary(x => x.Key, x => x.ToList());

            // One row per SKU. The earliest snapshot supplies the unit, name and area id for the
            // whole row, even if later snapshots differ. Example: DiffValues 5, -2, 0, -1 give
            // GroupCount 4, DiffValuleCount 5, GroupDiffValuleCount 2 (zero counts as
            // non-negative), minusDiffValues -3 and MinusGroupDiffValuleCount 2.
            var roomRows = (from t in skuGroups
                            let first = t.Value.First()
                            select new RoomAreaUse()
                            {
                                DiffValuleCount = t.Value.Where(x => x.skusnap.DiffValue >= 0).Sum(x => x.skusnap.DiffValue),
                                GroupCount = t.Value.Count,
                                GroupDiffValuleCount = t.Value.Count(x => x.skusnap.DiffValue >= 0),

                                Id = first.sku.RoomId,
                                ProductCategiryTitle = productCategorys.FirstOrDefault(c => c.Id == first.sku.Product.ProductCategoryId)?.Name,
                                ProductSkuID = t.Key,
                                UnitTitle = first.skusnap.UnitTitle,
                                ProductSkuName = first.skusnap.ProductSkuName,
                                ProductSkuTitle = first.sku.ProductSpSkuList,
                                StoreRoomAreaTitle = first.skusnap.ByAreaID,
                                minusDiffValues = t.Value.Where(x => x.skusnap.DiffValue < 0).Sum(x => x.skusnap.DiffValue),
                                StoreRoomTitle = roomList.FirstOrDefault(x => x.Id == first.sku.RoomId)?.Name ?? "库房",
                                maxNumber = t.Value.Max(x => x.skusnap.CreationTime),
                                minNumber = t.Value.Min(x => x.skusnap.CreationTime),
                                MinusGroupDiffValuleCount = t.Value.Count(x => x.skusnap.DiffValue < 0),
                            }).ToList();
            // Grouping is by room name, not room id, paired with the area id string. Two rooms
            // with the same name share a group. SKUs whose room is not in roomList all fall under
            // the "库房" fallback title for each area.
            var roomData = roomRows.GroupBy(x => new { x.StoreRoomTitle, x.StoreRoomAreaTitle });

            // This stays a lazy query until ToList() in the return, so the lookups against
            // roomAreaList run once per group at that point. An area id with no match leaves both
            // RoomAreaName and RoomAreaCode null.
            var dataRoom = roomData.Select(i => new RoomGroupUse()
            {
                RoomName = i.Key.StoreRoomTitle,
                RoomAreaName = roomAreaList.FirstOrDefault(x => x.Id.ToString() == i.Key.StoreRoomAreaTitle)?.Name,
                RoomAreaCode = roomAreaList.FirstOrDefault(x => x.Id.ToString() == i.Key.StoreRoomAreaTitle)?.Code,
                Data = i.OrderBy(x => x.ProductCategiryTitle).ToList(),
            });

            //科室流出
            var dataOrg = new List<RoomGroupUse>();
            // Each snapshot lands in exactly one organization group. A SKU used by several
            // organizations gets one row per organization, and its DiffValuleCount values across
            // those rows add up to its total in the room rows.
            foreach (var orgGroup in skuSnapshot.GroupBy(x => x.skusnap.ByOrgID))
            {
                // SKUs are regrouped within the organization, so the counts and time range
                // describe only that organization's snapshots of the SKU.
                var skuSnapshotGroup = orgGroup
                    .GroupBy(x => x.sku.Id)
                    .ToDictionary(x => x.Key, x => x.ToList());

                // Null when the organization id has no match in the lookup. Both RoomName and each
                // row's ByOrgName are then null.
                var orgName = orgLookUp.FirstOrDefault(x => x.Id == orgGroup.Key)?.DisplayName;

                // Aggregation follows the room rows, but Id still holds the SKU's room id while
                // ByOrgID and ByOrgName tie the row to its organization.
                var orgRows = (from t in skuSnapshotGroup
                               let first = t.Value.First()
                               select new RoomAreaUse()
                               {
                                   DiffValuleCount = t.Value.Where(x => x.skusnap.DiffValue >= 0).Sum(x => x.skusnap.DiffValue),
                                   GroupCount = t.Value.Count,
                                   GroupDiffValuleCount = t.Value.Count(x => x.skusnap.DiffValue >= 0),

                                   Id = first.sku.RoomId,
                                   ProductCategiryTitle = productCategorys.FirstOrDefault(c => c.Id == first.sku.Product.ProductCategoryId)?.Name,
                                   ProductSkuID = t.Key,
                                   UnitTitle = first.skusnap.UnitTitle,
                                   ProductSkuName = first.skusnap.ProductSkuName,
                                   ProductSkuTitle = first.sku.ProductSpSkuList,
                                   StoreRoomAreaTitle = first.skusnap.ByAreaID,
                                   minusDiffValues = t.Value.Where(x => x.skusnap.DiffValue < 0).Sum(x => x.skusnap.DiffValue),
                                   StoreRoomTitle = roomList.FirstOrDefault(x => x.Id == first.sku.RoomId)?.Name ?? "库房",
                                   maxNumber = t.Value.Max(x => x.skusnap.CreationTime),
                                   minNumber = t.Value.Min(x => x.skusnap.CreationTime),
                                   MinusGroupDiffValuleCount = t.Value.Count(x => x.skusnap.DiffValue < 0),
                                   ByOrgID = orgGroup.Key,
                                   ByOrgName = orgName,
                               }).ToList();

                // Rows are ordered by category name. A SKU whose category is not found has a null
                // name, which the default string comparer sorts first.
                dataOrg.Add(new RoomGroupUse()
                {
                    RoomName = orgName,
                    Data = orgRows.OrderBy(x => x.ProductCategiryTitle).ToList()
                });
            }

            //使用人员
            var dataPeople = new List<RooPeoplemGroupUse>();
            // Groups by the user recorded on each snapshot. A SKU used by several users yields one
            // row per user, built from that user's snapshots only.
            foreach (var userGroup in skuSnapshot.GroupBy(x => x.skusnap.ByUser))
            {
                var skuSnapshotGrouppeoplte = userGroup
                    .GroupBy(x => x.sku.Id)
                    .ToDictionary(x => x.Key, x => x.ToList());

                // Unlike the room and organization rows, Id holds the user key rather than the
                // room id, StoreRoomTitle is left unset, and the rows are not sorted.
                var userRows = (from t in skuSnapshotGrouppeoplte
                                let first = t.Value.First()
                                select new RoomAreaUse()
                                {
                                    DiffValuleCount = t.Value.Where(x => x.skusnap.DiffValue >= 0).Sum(x => x.skusnap.DiffValue),
                                    GroupCount = t.Value.Count,
                                    GroupDiffValuleCount = t.Value.Count(x => x.skusnap.DiffValue >= 0),

                                    Id = userGroup.Key,
                                    ProductCategiryTitle = productCategorys.FirstOrDefault(x => x.Id == first.sku.Product.ProductCategoryId)?.Name,
                                    ProductSkuID = t.Key,
                                    UnitTitle = first.skusnap.UnitTitle,
                                    ProductSkuName = first.skusnap.ProductSkuName,
                                    ProductSkuTitle = first.sku.ProductSpSkuList,
                                    StoreRoomAreaTitle = first.skusnap.ByAreaID,
                                    minusDiffValues = t.Value.Where(x => x.skusnap.DiffValue < 0).Sum(x => x.skusnap.DiffValue),
                                    maxNumber = t.Value.Max(x => x.skusnap.CreationTime),
                                    minNumber = t.Value.Min(x => x.skusnap.CreationTime),
                                    MinusGroupDiffValuleCount = t.Value.Count(x => x.skusnap.DiffValue < 0),
                                }).ToList();

                // The lookup Id string is compared with the key's ToString text. A user whose text
                // form differs, or who is absent from the lookup, gets a null Name, but their rows
                // are still added.
                dataPeople.Add(new RooPeoplemGroupUse()
                {
                    Name = usersList.FirstOrDefault(it => it.Id == userGroup.Key.ToString())?.Nickname,
                    Data = userRows
                });
            }

            // The three lists are separate views of the same snapshot set. Only RoomGroupRefers is
            // still a deferred query, and it is materialized here.
            return new FactoryData()
            {
                RoomGroupRefers = dataRoom.ToList(),
                OrgGroupRefers = dataOrg,
                PeopleUserGroupRefers = dataPeople,
            };
        }
    }

}
