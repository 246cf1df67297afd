/*
 * Fills the first sheet of the DangerTemplate.xlsx workbook with one seven-column row per
 * hazardous product, then returns the workbook as a base64 data-URI string. ExportDanger writes
 * one summary row per requested factory, and ExportChemistry writes one per production room. Each
 * method then lists stock-form records in status SendOut, Received or Return, joined through item,
 * form, SKU, room and check form. Both methods start rows at index 3, take the new-row style from
 * template row 2, and send every row through AppendCells, so issued records always follow the
 * summary rows.
 */
using AutoMapper;
using DataPipeline.Application.Contracts.OrgaizationUnits;
using DataPipeline.Application.Contracts.Users;
using Jalrinix.Basals.BaseDatas;
using Jalrinix.Basals.Workflows.Workflows;
using Jalrinix.Entities.Extensions.QueryableExtensions;
using Jalrinix.SparePartManagement.ProductCategories;
using Jalrinix.SparePartManagement.ProductSkus;
using Jalrinix.SparePartManagement.Products;
using Jalrinix.SparePartManagement.RequestForms;
using Jalrinix.SparePartManagement.StoreCheckForms;
using Jalrinix.SparePartManagement.StoreForms;
using Jalrinix.SparePartManagement.StoreRooms;
using Jalrinix.SparePartManagement.Units;
using Jalrinix.Utility;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using MiniExcelLibs.OpenXml;
using NPOI.SS.Formula;
using NPOI.SS.Formula.PTG;
using NPOI.SS.Util;
using NPOI.SS.UserModel;
using NPOI.XSSF.Streaming;
using NPOI.XSSF.UserModel;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Data;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.DynamicProxy;
using Volo.Abp.Threading;
using Volo.Abp.Users;

namespace Jalrinix.SparePartManagement.Exports
{
    /// <summary>
    /// Holds only the injected repositories and services; the two exports share no data between
    /// calls, and each call reopens the template file.
    /// </summary>
    public class DangerousExportAppService : SparePartManagementAppService, IDangerousExportAppService
    {

        //Repositories

        private readonly IRepository<StoreRoom> _roomRepository;
        /// <summary>
        /// Only the first DisplayName of this lookup's list is used, as the second column of every
        /// row in both exports.
        /// </summary>
        private readonly IHdOrganizationUnitLookupAppService _hdOrganizationUnitLookupAppService;
        private readonly IRepository<ProductSku> _productSkuRepository;
        private readonly IRepository<Product> _productRepository;
        private readonly IRepository<StoreFormProductSkuSnapshoot> _formProductSkuSnapshootRepository;
        private readonly IRepository<StoreForm> _storeFormRepository;
        private readonly IRepository<StoreFormItem> _storeFormItemRepository;
        /// <summary>
        /// Same entity as _roomRepository; this one supplies the room query joined into issued
        /// records, while the other supplies room lists.
        /// </summary>
        private readonly IRepository<StoreRoom> _storeRoomRepository;
        private readonly IConfiguration _configuration;
        private readonly FlowUtil _flowUtil;
        /// <summary>
        /// Request forms are left-joined, so an issued record without a request form still yields a
        /// row.
        /// </summary>
        private readonly IRepository<RequestForm> _reqeustFormRepository;
        private readonly IRepository<ProductCategory> _productCategoryRepository;
        /// <summary>
        /// Check forms are inner-joined, so a store form whose StoreCheckFormId matches no check
        /// form yields no row.
        /// </summary>
        private readonly IRepository<StoreCheckForm> _storeCheckFormRepository;
        /// <summary>
        /// A user's Position decides whether a room counts as a lab room.
        /// </summary>
        private readonly IHdUserAppService _hdUserAppService;
        private readonly IRepository<Unit> _unitRepository;
        /// <summary>
        /// Supplies factories, measurement units and JSR types as lists with Items.
        /// </summary>
        private readonly IBaseDataAppService _baseDataAppService;

        /// <summary>
        /// Stores each dependency as given; no other set-up.
        /// </summary>
        public DangerousExportAppService(IRepository<StoreRoom> roomRepository, IHdOrganizationUnitLookupAppService hdOrganizationUnitLookupAppService, IRepository<ProductSku> productSkuRepository, IRepository<Product> productRepository, IRepository<StoreFormProductSkuSnapshoot> formProductSkuSnapshootRepository, IRepository<StoreForm> storeFormRepository, IRepository<StoreFormItem> storeFormItemRepository, IRepository<StoreRoom> storeRoomRepository, IConfiguration configuration, FlowUtil flowUtil, IRepository<RequestForm> reqeustFormRepository, IRepository<ProductCategory> productCategoryRepository, IRepository<StoreCheckForm> storeCheckFormRepository, IHdUserAppService hdUserAppService, IRepository<Unit> unitRepository, IBaseDataAppService baseDataAppService)
        {
            _roomRepository = roomRepository;
            _hdOrganizationUnitLookupAppService = hdOrganizationUnitLookupAppService;
            _productSkuRepository = productSkuRepository;
            _productRepository = productRepository;
            _formProductSkuSnapshootRepository = formProductSkuSnapshootRepository;
            _storeFormRepository = storeFormRepository;
            _storeFormItemRepository = storeFormItemRepository;
            _storeRoomRepository = storeRoomRepository;
            _configuration = configuration;
            _flowUtil = flowUtil;
            _reqeustFormRepository = reqeustFormRepository;
            _productCategoryRepository = productCategoryRepository;
            _storeCheckFormRepository = storeCheckFormRepository;
            _hdUserAppService = hdUserAppService;
            _unitRepository = unitRepository;
            _baseDataAppService = baseDataAppService;
        }

      
        /// <summary>
        /// Per-factory export: summary rows for the requested factories, then issued records from
        /// rooms whose unit was chosen for those factories.
        /// </summary>
        public async Task<string> ExportDanger(DangerousProductExportADto dto, string token)
        {
            // Factory ids of every room, so that only factories owning at least one room are kept.
            IEnumerable<Guid> _factoryIds = (await _roomRepository.GetQueryableAsync()).Select(x => x.FactoryId);
            // Any factory that passes the roomProps check below owns a room with a unit, so it can
            // be found in this list by First.
            var factories = (await _baseDataAppService.GetFactories()).Items.Where(x => _factoryIds.Contains(x.Id)).ToList();
            var units = (await _baseDataAppService.GetUnits()).Items;
            // Name of the first JSR type whose Value contains "化验". If there is none, it stays
            // null and no room counts as a lab.
            var labJsrTypeName = ((await _baseDataAppService.GetJsrTypes()).Items)
                .FirstOrDefault(x => x.Value.Contains("化验"))?.Name;
            var _rooms = await _roomRepository.GetListAsync(x => x.OrganizationUnitId != null); // a room without unit has no row
            // DistinctBy keeps one user per unit, and only that user's Position decides the room's
            // lab flag below.
            var users = (await _hdUserAppService.GetUsersByOrganizationUnitIdsAsync(_rooms.Select(x => x.OrganizationUnitId.Value).ToList()))
                .DistinctBy(x => x.OrganizationUnitId).ToList();
            // Keyed by FactoryId, the first room of a factory standing for it (as the unit choice
            // below); a room counts as lab only if the first distinct user of its unit has a
            // Position containing the "化验" type name.
            var roomProps = _rooms.DistinctBy(x => x.FactoryId).ToDictionary(x => x.FactoryId, x => new { Name = x.Name + "-" + x.Code, IsChemistryJsr = x.OrganizationUnitId.HasValue && labJsrTypeName != null ? users.Where(a => a.OrganizationUnitId == x.OrganizationUnitId.Value).FirstOrDefault()?.Position?.Contains(labJsrTypeName) ?? false : false });

            // Read once; index 0 is taken for every row.
            var Organizations = await _hdOrganizationUnitLookupAppService.GetListAsync();
            using FileStream fileStream = new FileStream("DangerTemplate.xlsx", FileMode.Open);
            using XSSFWorkbook workbook = new XSSFWorkbook(fileStream);
            // All output goes to the template's first sheet.
            var sheet = workbook.GetSheetAt(0);

            // Rows created later copy template row 2's style. If that row or its style is absent,
            // a fresh default style is used.
            var rowStyle = sheet.GetRow(2)?.RowStyle ?? workbook.CreateCellStyle();

            // Maps each written factory to the unit chosen for it. Its values filter the rooms
            // joined below. A factory id listed twice in dto.FactoryIds makes Add throw.
            Dictionary<Guid, Guid> unitIds = new Dictionary<Guid, Guid>();
            // Zero-based row 3 is the first data row. The counter carries on into the
            // issued-record loop.
            int i = 3;
            // A requested factory without a room of a unit gets no row.
            foreach (var factoryId in dto.FactoryIds)
            {
                if (!roomProps.ContainsKey(factoryId))
                {
                    continue;
                }
                // A lab factory maps to Guid.Empty, so its product is looked up by an empty
                // UnitId. Otherwise the first room of that factory gives the unit. Example: rooms
                // R1 (unit U1) and R2 (unit U2) in factory F, not lab, so unitId is U1.
                var unitId = roomProps[factoryId].IsChemistryJsr ? Guid.Empty :
                           _rooms.Where(x => x.FactoryId == factoryId).Select(x => x.OrganizationUnitId.Value).FirstOrDefault();
                // Recorded before the product check, so a factory skipped for lack of product
                // still adds its unit to the room filter.
                unitIds.Add(factoryId, unitId);

                // Only the first product for the unit is written; a unit without product gets no row.
                var _product = await _productRepository.FirstOrDefaultAsync(x => x.UnitId == unitId);
                if (_product == null)
                {
                    continue;
                }
                // GetAsync throws when no category has the product's ProductCategoryId.
                var _productCategory = await _productCategoryRepository.GetAsync(s => s.Id == _product.ProductCategoryId);

                // Existing template rows are reused so their formatting stays; only rows past the
                // template's end are created.
                var row = sheet.GetRow(i);
                if (row is null)
                {
                    row = sheet.CreateRow(i);
                    // A new row gets the style captured from template row 2.
                    row.RowStyle = rowStyle;
                }

                // First throws if no base-data unit has the product's UnitId. The issued-record
                // loop uses FirstOrDefault instead and leaves the value null.
                var currentUnit = units.First(x => x.Id == _product.UnitId).Value;
                var curfactoryName = factories.First(x => x.Id == factoryId).Name;
                // Column order is factory, organization, type code, category name, unit, dangerous
                // character, packing material. The issued-record rows keep the same order.
                var cols = new string[]{
                    curfactoryName,Organizations[0].DisplayName,_productCategory.TypeCode,_productCategory.Name,currentUnit,_productCategory.DangerousCharacter,_productCategory.PackingMaterial,
                };

                // Writes columns 0 to 6 of the row.
                AppendCells(row, cols);
                // Advances only when a row was written, so skipped factories leave no gap.
                i++;

            }



            // The issued-record loop reads productSku.Product from these SKUs.
            var _productSkus = (await _productSkuRepository.GetQueryableAsync()).IncludeDetails();

            var _formProductSkuSnapshoots = await _formProductSkuSnapshootRepository.GetQueryableAsync();
            // Only forms in SendOut, Received or Return status contribute records.
            var _storeForms = (await _storeFormRepository.GetQueryableAsync())
            .Where(x => x.Status == StoreFormStatus.SendOut || x.Status == StoreFormStatus.Received || x.Status == StoreFormStatus.Return);
            var _storeFormItems = await _storeFormItemRepository.GetQueryableAsync();
            // The rooms whose unit was chosen for a requested factory; kept a query so that the
            // later Join runs in the database.
            var _storeRooms = (await _storeRoomRepository.GetQueryableAsync()).Where(x => unitIds.Values.Contains(x.OrganizationUnitId.Value));


            //出库出去的化学品
            var requestForms = await _reqeustFormRepository.GetQueryableAsync();
            // Used in the final inner join of the chain below.
            var storeCheckForms = await _storeCheckFormRepository.GetQueryableAsync();
            // Chains snapshot to form item, to form (status-filtered), to SKU, to chosen-unit
            // room, then left-joins the request form and inner-joins the check form. Each inner
            // join drops records with no match. ToList runs the whole query at once. One row
            // results per surviving snapshot, or more if a key matches several entities.
            var outStoreerRecord = _formProductSkuSnapshoots.Join(_storeFormItems,
                _formProductSkuSnapshoot => _formProductSkuSnapshoot.StoreFormItemId,
                _storeFormItem => _storeFormItem.Id,
                (a, b) => new
                {
                    productSkuSnapShoot = a,
                    storeFormItem = b
                }).Join(_storeForms,
                t => t.productSkuSnapShoot.StoreFormId,
                storeForm => storeForm.Id,
                (t, b) => new
                {
                    t.storeFormItem,
                    t.productSkuSnapShoot,
                    storeFom = b
                }).Join(_productSkus,
                t => t.productSkuSnapShoot.ProductSkuId,
                productSku => productSku.Id,
                (t, sku) => new
                {
                    t.storeFom,
                    t.storeFormItem,
                    productSkuSnapshot = t.productSkuSnapShoot,
                    productSku = sku
                })
                   .Join(_storeRooms, a => a.storeFormItem.StoreRoomId, storerooms => storerooms.Id, (t, storeRoom) => new
                   {
                       t.storeFom,
                       t.storeFormItem,
                       productSkuSnapshot = t.productSkuSnapshot,
                       productSku = t.productSku,
                       storeRoom
                   }).GroupJoin(requestForms, a => new { a.storeFom.RequestFormId },
                b => new { RequestFormId = (Guid?)b.Id }, (a, requestForm) => new
                {
                    a.storeFom,
                    a.storeFormItem,
                    productSkuSnapshot = a.productSkuSnapshot,
                    productSku = a.productSku,
                    a.storeRoom,
                    RequestForms = requestForm
                }).SelectMany(a => a.RequestForms.DefaultIfEmpty(), (a, requestForm) => new
                {
                    a.storeFom,
                    a.storeFormItem,
                    a.productSkuSnapshot,
                    a.productSku,
                    a.storeRoom,
                    RequestForm = requestForm
                }).Join(storeCheckForms, a => a.storeFom.StoreCheckFormId,
                b => b.Id,
                (_, b) => new
                {
                    _.storeFom,
                    _.storeFormItem,
                    _.productSkuSnapshot,
                    _.productSku,
                    _.storeRoom,
                    _.RequestForm,
                    b
                }).ToList();


            // Rows continue from where the factory rows stopped.
            foreach (var item in outStoreerRecord)
            {
                // Each issued record is written with the issued SKU's own product.
                var _product = item.productSku.Product;
                // Same throwing lookup as above, run once per record.
                var _productCategory = await _productCategoryRepository.GetAsync(s => s.Id == _product.ProductCategoryId);


                // Same reuse-or-create rule as the summary rows.
                var row = sheet.GetRow(i);
                if (row is null)
                {
                    row = sheet.CreateRow(i);
                    row.RowStyle = rowStyle;
                }

                // A product whose UnitId matches no base-data unit gets a null unit value here
                // instead of an exception.
                var currentUnit = units.FirstOrDefault(x => x.Id == _product.UnitId)?.Value;
                // The name comes from the record's room factory. First requires base data to list
                // that factory.
                var curfactoryName = factories.First(x => x.Id == item.storeRoom.FactoryId).Name;
                var cols = new[]
                {
                    curfactoryName,Organizations[0].DisplayName,_productCategory.TypeCode,_productCategory.Name,currentUnit,_productCategory.DangerousCharacter,_productCategory.PackingMaterial
                    };

                // Same seven columns as the summary rows.
                AppendCells(row, cols);


                // Every record gets its own row; duplicates are not merged.
                i++;
            }
            // The workbook is serialized in full into memory; the template file itself is not
            // changed.
            var ms = new MemoryStream();
            workbook.Write(ms);
            // The bytes are returned as a base64 string with a data-URI prefix. The file stream
            // and workbook are disposed when the method returns.
            return "data:text/plain;base64," + Convert.ToBase64String(ms.ToArray());
        }


        /// <summary>
        /// Per-room export: one row for each production room with a product, then issued records
        /// from rooms in the requested factories.
        /// </summary>
        public async Task<string> ExportChemistry(DangerousProductExportDto dto, string token)
        {


            // Room ids from the request. Null or empty means no room filter.
            var _roomIds = dto.Stores;

            // Only issued records from rooms of these factories are listed.
            var _factoryIds = dto.FactoryIds;
            var units = (await _baseDataAppService.GetUnits()).Items;
            var Organizations = await _hdOrganizationUnitLookupAppService.GetListAsync();
            var _factories = (await _baseDataAppService.GetFactories()).Items.Where(x => _factoryIds.Contains(x.Id)).ToList();

            // A null or empty Stores list means all rooms (a room without unit has no row).
            var _rooms = (await _roomRepository.GetQueryableAsync()).Where(x => _roomIds == null || _roomIds.Count == 0 ? true : _roomIds.Contains(x.Id)).Where(x => x.OrganizationUnitId != null).ToList();

            // Unit ids of the selected rooms, used to fetch the users that decide lab status.
            var unitIds = _rooms.Where(x => x.OrganizationUnitId.HasValue).Select(x => x.OrganizationUnitId.Value);
            // As in ExportDanger, only the first user per unit is kept.
            var users = (await _hdUserAppService.GetUsersByOrganizationUnitIdsAsync(unitIds.ToList()))
                .DistinctBy(x => x.OrganizationUnitId).ToList();
            // Null when no JSR type matches, which makes every room a production room.
            var labJsrTypeName = (await _baseDataAppService.GetJsrTypes()).Items.FirstOrDefault(x => x.Value.Contains("化验"))?.Name;


            // Keyed by room id rather than factory, so every selected room has an entry. The type
            // is "化验" when the unit's first distinct user has a Position containing the lab name,
            // and "" otherwise.
            var _roomProps = _rooms.ToDictionary(x => x.Id, x => new
            {
                factoryId = x.FactoryId,
                name = x.Name + "-" + x.Code,
                type = x.OrganizationUnitId.HasValue && labJsrTypeName != null ?
                (users.Where(a => a.OrganizationUnitId == x.OrganizationUnitId.Value).FirstOrDefault()?.Position?.Contains(labJsrTypeName) == true ? "化验" : "") : "",
            });
            var _labRooms = _rooms.Where(x => _roomProps[x.Id].type == "化验");
            // Only rooms of type "" get summary rows.
            var _productionRooms = _rooms.Where(x => _roomProps[x.Id].type == "");
            using FileStream fileStream = new FileStream("DangerTemplate.xlsx", FileMode.Open);
            using XSSFWorkbook workbook = new XSSFWorkbook(fileStream);
            // Same template sheet as ExportDanger.
            var sheet = workbook.GetSheetAt(0);

            // Same style fallback as ExportDanger.
            var rowStyle = sheet.GetRow(2)?.RowStyle ?? workbook.CreateCellStyle();

            //生产线
            int i = 3;
            // Unlike ExportDanger, these rows are per room and not filtered by dto.FactoryIds.
            foreach (var room in _productionRooms)
            {

                // Always false for rooms from _productionRooms, so unitId is the room's own unit; .Value
                // requires it to be set, which the type check already implies.
                var unitId = _roomProps[room.Id].type == "化验" ? Guid.Empty :
                            room.OrganizationUnitId.Value;

                // Only the first product for the room's unit is written; a unit without a product
                // gets no row.
                var _product = await _productRepository.FirstOrDefaultAsync(x => x.UnitId == unitId);
                if (_product == null)
                {
                    continue;
                }
                // Throws if the category is missing.
                var _productCategory = await _productCategoryRepository.GetAsync(s => s.Id == _product.ProductCategoryId);


                // Reuse the template row, or create one with the captured style.
                var row = sheet.GetRow(i);
                if (row is null)
                {
                    row = sheet.CreateRow(i);
                    row.RowStyle = rowStyle;
                }

                // First throws if the product's UnitId is not a base-data unit.
                var currentUnit = units.First(x => x.Id == _product.UnitId).Value;
                // The first column holds the room's "Name-Code", not a factory name.
                var curfactoryName = _roomProps[room.Id].name;
                var cols = new[]
                {
                     curfactoryName,Organizations[0].DisplayName,_productCategory.TypeCode,_productCategory.Name,currentUnit,_productCategory.DangerousCharacter,_productCategory.PackingMaterial
                    };

                // Seven values, columns 0 to 6.
                AppendCells(row, cols);


                // Only rows actually written advance the counter.
                i++;

            }

            // The loop below reads Product from these SKUs.
            var _productSkus = (await _productSkuRepository.GetQueryableAsync()).IncludeDetails();

            var _formProductSkuSnapshoots = await _formProductSkuSnapshootRepository.GetQueryableAsync();
            // Same three statuses as ExportDanger.
            var _storeForms = (await _storeFormRepository.GetQueryableAsync())
            .Where(x => x.Status == StoreFormStatus.SendOut || x.Status == StoreFormStatus.Received || x.Status == StoreFormStatus.Return);
            var _storeFormItems = await _storeFormItemRepository.GetQueryableAsync();
            // The Stores filter is applied again in the database; unlike _rooms, this query does
            // not require a unit.
            var _storeRooms = (await _storeRoomRepository.GetQueryableAsync()).Where(x => _roomIds == null || _roomIds.Count == 0 ? true : _roomIds.Contains(x.Id));
            // Rooms from _roomProps whose factory is requested. Example: Stores empty and
            // FactoryIds {F1} give every room with a unit in F1. Because the ids come from
            // _roomProps keys, the lookup at the record loop always finds its room.
            var _factoryRoomIds = _roomProps.Where(r => _factoryIds.Contains(r.Value.factoryId)).Select(r => r.Key).ToList();


            //出库出去的化学品
            var requestForms = await _reqeustFormRepository.GetQueryableAsync();
            // Check forms are inner-joined at the end of the chain.
            var storeCheckForms = await _storeCheckFormRepository.GetQueryableAsync();
            // Same join chain as ExportDanger, except that records are limited by _factoryRoomIds
            // before the room join, not by chosen units.
            var outStoreerRecord = _formProductSkuSnapshoots.Join(_storeFormItems,
                _formProductSkuSnapshoot => _formProductSkuSnapshoot.StoreFormItemId,
                _storeFormItem => _storeFormItem.Id,
                (a, b) => new
                {
                    productSkuSnapShoot = a,
                    storeFormItem = b
                }).Join(_storeForms,
                t => t.productSkuSnapShoot.StoreFormId,
                storeForm => storeForm.Id,
                (t, b) => new
                {
                    t.storeFormItem,
                    t.productSkuSnapShoot,
                    storeFom = b
                }).Join(_productSkus,
                t => t.productSkuSnapShoot.ProductSkuId,
                productSku => productSku.Id,
                (t, sku) => new
                {
                    t.storeFom,
                    t.storeFormItem,
                    productSkuSnapshot = t.productSkuSnapShoot,
                    productSku = sku
                })
                .Where(x => _factoryRoomIds.Contains(x.storeFormItem.StoreRoomId))
                   .Join(_storeRooms, a => a.storeFormItem.StoreRoomId, storerooms => storerooms.Id, (t, storeRoom) => new
                   {
                       t.storeFom,
                       t.storeFormItem,
                       productSkuSnapshot = t.productSkuSnapshot,
                       productSku = t.productSku,
                       storeRoom
                   }).GroupJoin(requestForms, a => new { a.storeFom.RequestFormId },
                b => new { RequestFormId = (Guid?)b.Id }, (a, requestForm) => new
                {
                    a.storeFom,
                    a.storeFormItem,
                    productSkuSnapshot = a.productSkuSnapshot,
                    productSku = a.productSku,
                    a.storeRoom,
                    RequestForms = requestForm
                }).SelectMany(a => a.RequestForms.DefaultIfEmpty(), (a, requestForm) => new
                {
                    a.storeFom,
                    a.storeFormItem,
                    a.productSkuSnapshot,
                    a.productSku,
                    a.storeRoom,
                    RequestForm = requestForm
                }).Join(storeCheckForms, a => a.storeFom.StoreCheckFormId,
                b => b.Id,
                (_, b) => new
                {
                    _.storeFom,
                    _.storeFormItem,
                    _.productSkuSnapshot,
                    _.productSku,
                    _.storeRoom,
                    _.RequestForm,
                    b
                }).ToList();


            // Rows continue after the production-room rows.
            foreach (var item in outStoreerRecord)
            {

                // Each issued record is written with the issued SKU's own product.
                var _product = item.productSku.Product;
                // Throws if the SKU's product category is missing.
                var _productCategory = await _productCategoryRepository.GetAsync(s => s.Id == _product.ProductCategoryId);


                // Same row reuse as above.
                var row = sheet.GetRow(i);
                if (row is null)
                {
                    row = sheet.CreateRow(i);
                    row.RowStyle = rowStyle;
                }

                // A null unit value is written when no base-data unit matches.
                var currentUnit = units.FirstOrDefault(x => x.Id == _product.UnitId)?.Value;
                // The room's "Name-Code" label again, taken from _roomProps.
                var curfactoryName = _roomProps[item.storeRoom.Id].name;
                var cols = new[]
                {

                    curfactoryName,Organizations[0].DisplayName,_productCategory.TypeCode,_productCategory.Name,currentUnit,_productCategory.DangerousCharacter,_productCategory.PackingMaterial
                    };

                // Same seven-column layout as every other row.
                AppendCells(row, cols);
                i++;
            }
            // The whole workbook is serialized to memory and returned as a base64 data-URI string.
            var ms = new MemoryStream();
            workbook.Write(ms);
            return "data:text/plain;base64," + Convert.ToBase64String(ms.ToArray());



        }

        /// <summary>Writes the values into the row's cells from column 0 on, reusing the template's cells.</summary>
        private static void AppendCells(IRow row, string[] cols)
        {
            // Only as many columns as values are touched; later cells in the row keep their
            // template content.
            for (var j = 0; j < cols.Length; j++)
            {
                // An existing cell is reused so its template formatting stays; a missing one is
                // created.
                var cell = row.GetCell(j) ?? row.CreateCell(j);
                cell.SetCellValue(cols[j]);
            }
        }

    }

}
