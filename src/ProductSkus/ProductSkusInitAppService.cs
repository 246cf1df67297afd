/*
 * Back-fills stock snapshots for every SKU that has none yet. For each such SKU it walks the SKU's
 * store form items in the order their forms were created, keeps a running quantity, and inserts
 * one snapshot per item with the quantity before and after, stamped with the form's tenant and
 * creation time. A second entry point fills in expiry for SKUs that have a production date but no
 * expiry time. Both methods switch off the multi-tenant filter so rows of every tenant are read
 * and written.
 */
using Jalrinix.SparePartManagement.StoreForms;
using System;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Data;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePartManagement.ProductSkus
{
    public class ProductSkusInitAppService : Jalrinix.SparePartManagement.SparePartManagementAppService, IProductSkusInitAppService
    {
        private readonly IRepository<Jalrinix.SparePartManagement.ProductSkus.ProductSku> _productSkuRRepository;
        private readonly IRepository<Jalrinix.SparePartManagement.StoreForms.StoreFormProductSkuSnapshoot> _storeFormProductSkuSnapShootRepository;
        private readonly IRepository<Jalrinix.SparePartManagement.StoreForms.StoreFormItem> _storeFormItemRepository;
        private readonly IRepository<Jalrinix.SparePartManagement.StoreForms.StoreForm> _storeFormRepository;
        private readonly IDataFilter _dataFilter;

        public ProductSkusInitAppService(
            IRepository<Jalrinix.SparePartManagement.ProductSkus.ProductSku> productSkuRRepository,
            IRepository<StoreFormProductSkuSnapshoot> storeFormProductSkuSnapShootRepository,
            IRepository<StoreFormItem> storeFormItemRepository,
            IRepository<StoreForm> storeFormRepository,
            IDataFilter dataFilter)
        {
            _productSkuRRepository = productSkuRRepository;
            _storeFormProductSkuSnapShootRepository = storeFormProductSkuSnapShootRepository;
            _storeFormItemRepository = storeFormItemRepository;
            _storeFormRepository = storeFormRepository;
            _dataFilter = dataFilter;
        }

        public async Task Init()
        {
            using (_dataFilter.Disable<IMultiTenant>())
            {
                // Ids of SKUs that already have at least one snapshot, read once before paging.
                // Because this list is never refreshed, snapshots inserted during the run do not
                // change the filter, so page boundaries stay stable. Distinct keeps ToDictionary
                // from meeting a duplicate key.
                var ids = (await _storeFormProductSkuSnapShootRepository.GetQueryableAsync()).Select(x => x.ProductSkuId).Distinct().ToDictionary(x => x, x => x).Select(x => x.Key).ToList();
                var pageSize = 1000;
                // Counts all SKUs, including those excluded by ids, so the loop can run extra
                // pages that come back empty. With 2500 SKUs, pages 1 to 3 are requested whatever
                // the filter leaves.
                var total = await _productSkuRRepository.LongCountAsync();
                var page = 1;
                while ((page - 1) * pageSize < total)
                {
                    // Pages the filtered SKUs newest first. An empty page is skipped by the Any
                    // check below.
                    var skus = (await _productSkuRRepository.GetQueryableAsync()).Where(x => !ids.Contains(x.Id)).OrderByDescending(x => x.CreationTime).Skip((page - 1) * pageSize).Take(pageSize).ToList();
                    if (skus.Any())
                    {
                        foreach (var item in skus)
                        {
                            if (item.Id == Guid.Parse("66F0D8AD-6AF3-CF87-EB9D-3A10E721040C"))
                            {
                                await Console.Out.WriteLineAsync();
                            }

                            // Each item is paired with its form so the form type, tenant and
                            // creation time are at hand. Ordering by form creation time is what
                            // makes the running total chronological.
                            var query = (await _storeFormItemRepository.GetQueryableAsync()).Where(x => x.ProductSkuId == item.Id).Join(await _storeFormRepository.GetQueryableAsync(), i => i.FormId, s => s.Id, (i, s) => new { i, s }).OrderBy(h => h.s.CreationTime).Select(h => new { h.i, h.s });
                            if (query.Any())
                            {
                                // The running quantity restarts at zero for each SKU and becomes
                                // the BeforeNum of the next item.
                                decimal beforeAfter = 0;
                                foreach (var formItem in query)
                                {
                                    decimal after = 0;
                                    // These form types add the item quantity. For example, before
                                    // 5 and Num 3 gives after 8.
                                    if (formItem.s.FormType == StoreFormType.入库 || formItem.s.FormType == StoreFormType.入库红冲 || formItem.s.FormType == StoreFormType.返库 || formItem.s.FormType == StoreFormType.转入 || formItem.s.FormType == StoreFormType.初始化入库 || formItem.s.FormType == StoreFormType.救火车部件更换入库)
                                    {
                                        after = beforeAfter + formItem.i.Num;
                                    }
                                    else if (formItem.s.FormType == StoreFormType.出库 || formItem.s.FormType == StoreFormType.出库红冲 || formItem.s.FormType == StoreFormType.转出 || formItem.s.FormType == StoreFormType.消耗类出库)
                                    {
                                        // These form types subtract the quantity, so before 5 and
                                        // Num 3 gives 2. Nothing stops the total going below zero.
                                        after = beforeAfter - formItem.i.Num;
                                    }
                                    else if (formItem.s.FormType == StoreFormType.盘点)
                                    {
                                        // This type sets the quantity to the counted Num, whatever
                                        // it was before. Any form type not listed in these
                                        // branches leaves after at 0.
                                        after = formItem.i.Num;
                                    }

                                    var storeFormProductSkuSnapshoot = new StoreFormProductSkuSnapshoot
                                    {
                                        AfterNum = after,
                                        BeforeNum = beforeAfter,
                                        ProductId = item.ProductId,
                                        ProductSkuId = item.Id,
                                        StoreFormId = formItem.i.FormId,
                                        StoreFormItemId = formItem.i.Id,
                                        TenantId = formItem.s.TenantId,
                                    };

                                    if (Math.Abs(storeFormProductSkuSnapshoot.DiffValue) != formItem.i.Num)
                                    {
                                        await Console.Out.WriteLineAsync();
                                    }

                                    // The snapshot takes the form's creation time rather than the
                                    // time of insertion, so snapshots line up with their forms.
                                    storeFormProductSkuSnapshoot.SetCreationTime(formItem.s.CreationTime);
                                    await _storeFormProductSkuSnapShootRepository.InsertAsync(storeFormProductSkuSnapshoot);
                                    // Carries this item's result forward as the starting quantity
                                    // for the next item.
                                    beforeAfter = after;
                                }
                            }
                        }

                    }
                    page++;
                }
            }
        }

        public async Task InitExpiredDate()
        {
            using (_dataFilter.Disable<IMultiTenant>())
            {
                // Loads the matching SKUs together with their Product into memory in one query.
                var skus = (await _productSkuRRepository.WithDetailsAsync(x => x.Product)).Where(X => X.ExpiredTime == null && X.ProductionDate != null).ToList();
                foreach (var item in skus)
                {
                    item.SetExpired();
                    // Passes true for autoSave, so each SKU is saved right away instead of in one
                    // batch at the end.
                    await _productSkuRRepository.UpdateAsync(item, true);
                }
            }
        }
    }
}
