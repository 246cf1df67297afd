/*
 * Builds Excel workbooks of stock-check forms with EPPlus. It can produce either a summary sheet
 * with one detail sheet per form, or a single detail sheet for one form. Both public exports pass
 * a callback to the base class's CreateExcelPackage, and that callback fills worksheets through
 * CreateEntityWithDetailsSheet. While detail rows are written, factory and supplier names are
 * looked up by id through repositories that are resolved lazily. Found records are kept in two
 * lists on the instance, so a repeated id needs no new query for as long as this exporter instance
 * lives.
 */
using Jalrinix.AbpExtensions.Core.Files;
using Jalrinix.AbpExtensions.EpPlus;
using Jalrinix.SparePartManagement.Suppliers;
using Jalrinix.SparePartManagement.ProductFactories;
using Jalrinix.Utility.Enums;
using Microsoft.Extensions.Hosting;
using OfficeOpenXml;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;

namespace Jalrinix.SparePartManagement.StoreCheckForms
{
    /// <summary>
    /// ABP registers this exporter as transient, so each resolution gets a new instance with empty
    /// lookup caches.
    /// </summary>
    public class CheckFormExcelExporter : EpPlusExcelExporterBase, ITransientDependency
    {
        /// <summary>
        /// Repositories are resolved through this provider only when a lookup first needs them.
        /// </summary>
        public IAbpLazyServiceProvider LazyServiceProvider { get; private set; }

        public CheckFormExcelExporter(
            IAbpLazyServiceProvider lazyServiceProvider,
            IHostEnvironment hostEnvironment)
            : base(hostEnvironment)
        {
            LazyServiceProvider = lazyServiceProvider;
        }

        /// <summary>
        /// Cache of suppliers already fetched. Only found records are added, so an id with no
        /// supplier is queried again every time it appears.
        /// </summary>
        private readonly List<Supplier> suppliers = new List<Supplier>();
        /// <summary>
        /// Cache of product factories, following the same rule as the supplier cache.
        /// </summary>
        private readonly List<ProductFactory> factories = new List<ProductFactory>();

        /// <summary>
        /// Returns the cached supplier when its id is listed. Otherwise it queries the repository
        /// without change tracking and returns null if no supplier exists.
        /// </summary>
        private async Task<Supplier> GetSupplierAsync(Guid id)
        {
            if (suppliers.Any(x => x.Id == id) == false)
            {
                var supplier = await LazyServiceProvider
                   .LazyGetRequiredService<ISupplierRepository>()
                   .FindNoTrackingAsync(id)
                   .ConfigureAwait(false);
                if (supplier != null)
                {
                    suppliers.Add(supplier);
                }
                return supplier;
            }
            else
            {
                return suppliers.FirstOrDefault(x => x.Id == id);
            }
        }

        /// <summary>
        /// Works like GetSupplierAsync, but for product factories.
        /// </summary>
        private async Task<ProductFactory> GetFactoryAsync(Guid id)
        {
            if (factories.Any(x => x.Id == id) == false)
            {
                var factory = await LazyServiceProvider
                   .LazyGetRequiredService<IProductFactoryRepository>()
                   .FindNoTrackingAsync(id)
                   .ConfigureAwait(false);
                if (factory != null)
                {
                    factories.Add(factory);
                }
                return factory;
            }
            else
            {
                return factories.FirstOrDefault(x => x.Id == id);
            }
        }

        public virtual async Task<FileDto> ExportEntitiesAsync(List<StoreCheckForm> entities)
        {
            // This completes at once. The file itself comes from CreateExcelPackage below.
            await Task.CompletedTask.ConfigureAwait(false);

            return CreateExcelPackage(
                "备品备件-盘点单.xlsx",
                async pck =>
                {
                    var sheet = pck.Workbook.Worksheets.Add("盘点单列表");

                    // Row 1 is the summary header. Its five columns match the five label rows at
                    // the top of each detail sheet.
                    sheet.Cells[1, 1].Value = "盘点单号";
                    sheet.Cells[1, 2].Value = "盘点时间";
                    sheet.Cells[1, 3].Value = "来源计划";
                    sheet.Cells[1, 4].Value = "来源任务";
                    sheet.Cells[1, 5].Value = "当前状态";

                    sheet.Row(1).Height = 15;

                    sheet.Cells[1, 1, 1, 5].Style.Font.Bold = true;
                    sheet.Cells[1, 1, 1, 5].Style.ShrinkToFit = true;

                    sheet.Column(1).Width = 15;
                    sheet.Column(2).Width = 15;
                    sheet.Column(3).Width = 15;
                    sheet.Column(4).Width = 15;
                    sheet.Column(5).Width = 15;

                    // The form at index i goes to row 2 + i, so the first form fills row 2 just
                    // under the header.
                    for (var i = 0; i < entities.Count; i++)
                    {
                        var entity = entities[i];
                        sheet.Cells[2 + i, 1].Value = entity.Batch;
                        // A missing check time leaves the cell empty. Otherwise a check at 2:05 PM
                        // is written in 24-hour form as 14:05.
                        sheet.Cells[2 + i, 2].Value = entity.CheckBegin?.ToString("yyyy-MM-dd HH:mm");
                        sheet.Cells[2 + i, 3].Value = entity.Plan?.Name;
                        sheet.Cells[2 + i, 4].Value = entity.Job?.Title;
                        sheet.Cells[2 + i, 5].Value = entity.Status.GetDescription();

                        // Each form also gets its own sheet named after its batch, added after the
                        // summary sheet. The sheets therefore follow the same order as the summary
                        // rows.
                        var workSheet = pck.Workbook.Worksheets.Add($"盘点单-{entity.Batch}");
                        await CreateEntityWithDetailsSheet(entity, workSheet).ConfigureAwait(false);
                    }
                });
        }

        public virtual async Task<FileDto> ExportEntityAsync(StoreCheckForm entity)
        {
            await Task.CompletedTask.ConfigureAwait(false);
            return CreateExcelPackage(
                "备品备件-盘点单.xlsx",
                async pck =>
                {
                    // A single-form export has no summary, only the detail sheet under a default
                    // name.
                    var sheet = pck.Workbook.Worksheets.Add("Sheet1");
                    await CreateEntityWithDetailsSheet(entity, sheet).ConfigureAwait(false);
                });
        }

        /// <summary>
        /// Rows 1 to 5 hold a label and value block, with bold labels in column A and blue values
        /// in column B. Row 6 holds a merged title, row 7 the item headers, and the items start at
        /// row 8.
        /// </summary>
        private async Task CreateEntityWithDetailsSheet(StoreCheckForm entity, ExcelWorksheet sheet)
        {
            // 主信息
            sheet.Cells[1, 1].Value = "盘点单号";
            sheet.Cells[1, 2].Value = entity.Batch;
            sheet.Cells[1, 2].Style.Font.Color.SetColor(System.Drawing.Color.Blue);
            sheet.Cells[1, 1].Style.Font.Bold = true;

            sheet.Cells[2, 1].Value = "盘点时间";
            sheet.Cells[2, 2].Value = entity.CheckBegin?.ToString("yyyy-MM-dd HH:mm");
            sheet.Cells[2, 2].Style.Font.Color.SetColor(System.Drawing.Color.Blue);
            sheet.Cells[2, 1].Style.Font.Bold = true;

            sheet.Cells[3, 1].Value = "来源计划";
            sheet.Cells[3, 2].Value = entity.Plan?.Name;
            sheet.Cells[3, 2].Style.Font.Color.SetColor(System.Drawing.Color.Blue);
            sheet.Cells[3, 1].Style.Font.Bold = true;

            sheet.Cells[4, 1].Value = "来源任务";
            sheet.Cells[4, 2].Value = entity.Job?.Title;
            sheet.Cells[4, 2].Style.Font.Color.SetColor(System.Drawing.Color.Blue);
            sheet.Cells[4, 1].Style.Font.Bold = true;

            sheet.Cells[5, 1].Value = "当前状态";
            sheet.Cells[5, 2].Value = entity.Status.GetDescription();
            sheet.Cells[5, 2].Style.Font.Color.SetColor(System.Drawing.Color.Blue);
            sheet.Cells[5, 1].Style.Font.Bold = true;

            // 明细列表
            sheet.Row(6).Height = 15;

            sheet.Cells[6, 1].Value = "详情";
            sheet.Cells[6, 1].Style.Font.Bold = true;
            // The title spans all ten detail columns, A to J.
            sheet.Cells[6, 1, 6, 10].Merge = true;

            sheet.Cells[7, 1].Value = "备件名称";
            sheet.Cells[7, 2].Value = "规格型号";
            sheet.Cells[7, 3].Value = "厂家";
            sheet.Cells[7, 4].Value = "供应商";
            sheet.Cells[7, 5].Value = "仓库";
            sheet.Cells[7, 6].Value = "货架";
            sheet.Cells[7, 7].Value = "盘点前";
            sheet.Cells[7, 8].Value = "盘点后";
            sheet.Cells[7, 9].Value = "盘点结果";
            sheet.Cells[7, 10].Value = "盘点差值";

            sheet.Column(1).Width = 15;
            sheet.Column(2).Width = 15;
            sheet.Column(3).Width = 15;
            sheet.Column(4).Width = 15;
            sheet.Column(5).Width = 15;
            sheet.Column(6).Width = 15;
            sheet.Column(7).Width = 15;
            sheet.Column(8).Width = 15;
            sheet.Column(9).Width = 15;
            sheet.Column(10).Width = 15;

            // Only the item header row is bold. The item rows below keep the default style.
            sheet.Cells[7, 1, 7, 10].Style.Font.Bold = true;

            // Items are copied to a list so each can be matched to a row by index.
            List<StoreCheckFormItem> items = entity.Items.ToList();

            // Item i goes to row 8 + i, so the first item fills row 8.
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                // Items without a product are skipped but still use up their row, which leaves a
                // blank line in the sheet.
                if (item.Product != null)
                {
                    sheet.Cells[8 + i, 1].Value = item.Product?.Name;
                    sheet.Cells[8 + i, 2].Value = item.Product?.Specification;
                    // The factory and supplier cells stay empty when the product has no id for
                    // them or the lookup finds nothing.
                    if (item.Product.ProductFactoryId != null)
                    {
                        // Lookups run one after another, and each repeated id is served from the
                        // cache.
                        var factory = await GetFactoryAsync(item.Product.ProductFactoryId.Value).ConfigureAwait(false);
                        sheet.Cells[8 + i, 3].Value = factory?.FactoryName;
                    }
                    if (item.Product.SupplierId != null)
                    {
                        var supplier = await GetSupplierAsync(item.Product.SupplierId.Value).ConfigureAwait(false);
                        sheet.Cells[8 + i, 4].Value = supplier?.SupplierName;
                    }
                    sheet.Cells[8 + i, 5].Value = item.Room?.Name;
                    sheet.Cells[8 + i, 6].Value = item.RoomArea?.FullName;
                    sheet.Cells[8 + i, 7].Value = item.BeforeNum;
                    sheet.Cells[8 + i, 8].Value = item.NewNum;
                    sheet.Cells[8 + i, 9].Value = item.GetCheckResult();
                    // The difference is the count after the check minus the count before. For
                    // example, 10 before and 8 after gives -2.
                    sheet.Cells[8 + i, 10].Value = item.NewNum - item.BeforeNum;
                }
            }
        }
    }
}
