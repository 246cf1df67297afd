/*
 * Fills a product DTO's supplier and factory names from their ids and can also attach the
 * product's SKUs. Names are looked up through one distributed name/value cache keyed by the id
 * text, which falls back to the matching repository on a miss. SKUs are kept in a per-instance
 * dictionary by product id. Either PreSetProductSkus fills it in bulk, or MapSkusAsync fills it
 * one product at a time. MapAsync with includeSkus only reads that dictionary, so one of those two
 * must run first for the same instance.
 */
using Jalrinix.SparePartManagement.ProductFactories;
using Jalrinix.SparePartManagement.Products.Dtos;
using Jalrinix.SparePartManagement.ProductSkus;
using Jalrinix.SparePartManagement.Suppliers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Distributed;
using Volo.Abp.Caching;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.ObjectMapping;

namespace Jalrinix.SparePartManagement.Products
{
    /// <summary>
    /// 产品辅助类
    /// </summary>
    public class ProductMapHelper : ITransientDependency
    {
        private readonly IProductRepository _productRepository;
        private readonly ISupplierRepository _supplierRepository;
        private readonly IProductFactoryRepository _productFactoryRepository;

        private readonly IProductSkuRepository _productSkuRepository;
        private readonly IObjectMapper<SparePartManagementApplicationModule> _objectMapper;
        /// <summary>
        /// SKU lists keyed by product id. A later PreSetProductSkus call replaces an existing key,
        /// while MapSkusAsync never reloads a key that is already present.
        /// </summary>
        private readonly Dictionary<Guid, List<ProductSku>> _skus = new();

        /// <summary>
        /// Shared by both name lookups: each entry stores the id text as Name and the display name
        /// as Value.
        /// </summary>
        protected IDistributedCache<NameValueCacheItem> NameValueCache { get; }

        public ProductMapHelper(
            IProductRepository productRepository,
            ISupplierRepository supplierRepository, 
            IProductFactoryRepository productFactoryRepository,
            IDistributedCache<NameValueCacheItem> nameValueCache,
            IProductSkuRepository productSkuRepository,
            IObjectMapper<SparePartManagementApplicationModule> objectMapper)
        {
            _productSkuRepository = productSkuRepository;
            _objectMapper = objectMapper;
            this._productRepository = productRepository;
            _supplierRepository = supplierRepository;
            NameValueCache = nameValueCache;
            this._productFactoryRepository = productFactoryRepository;
        }

        /// <summary>
        /// Only ids that have a value are resolved; a null id leaves the matching name field as it
        /// was.
        /// </summary>
        public async Task MapAsync(ProductDto dto)
        {
            if (dto.SupplierId.HasValue)
            {
                dto.SupplierName = await GetSupplierNameAsync(dto.SupplierId.Value).ConfigureAwait(false);
            }

            if (dto.ProductFactoryId.HasValue)
            {
                dto.ProductFactoryName = await GetFactoryNameAsync(dto.ProductFactoryId.Value).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Products loaded in advance for a page; the items are read with their products, so nothing is kept.
        /// </summary>
        public void PreSetProducts(List<Product> products)
        {
        }

        /// <summary>
        /// SKUs loaded in advance for a page, by product.
        /// </summary>
        public void PreSetProductSkus(List<ProductSku> skus)
        {
            // Grouping replaces each product's entry with the full set passed in. For example,
            // three SKUs spread over two products give two entries, holding 2 and 1 SKUs.
            foreach (var group in skus.GroupBy(x => x.ProductId))
            {
                _skus[group.Key] = group.ToList();
            }
        }

        /// <summary>
        /// Loads the product's SKUs unless they were set in advance.
        /// </summary>
        public async Task MapSkusAsync(Product product)
        {
            // An empty result is stored as well, so a product without SKUs hits the repository
            // only once per helper instance.
            if (!_skus.ContainsKey(product.Id))
            {
                _skus[product.Id] = await _productSkuRepository.GetListAsync(x => x.ProductId == product.Id).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Fills the names and, when asked, the SKUs loaded through <see cref="MapSkusAsync"/> or <see cref="PreSetProductSkus"/>.
        /// </summary>
        public async Task MapAsync(ProductDto dto, bool includeSkus)
        {
            await MapAsync(dto).ConfigureAwait(false);
            // If neither loader ran for this id, Skus stays untouched even when includeSkus is
            // true.
            if (includeSkus && _skus.TryGetValue(dto.Id, out var skus))
            {
                // Converts the stored entity list to DTOs through the module's object mapper.
                dto.Skus = _objectMapper.Map<List<ProductSku>, List<ProductSkuDto>>(skus);
            }
        }

        private async Task<string?> GetSupplierNameAsync(Guid id)
        {
            // On a miss the factory queries the repository. A supplier that isn't found is cached
            // with an empty name, so later hits return empty without querying again.
            var cacheItem = await NameValueCache.GetOrAddAsync(
                id.ToString(),
                async () =>
                {
                    var supplier = await _supplierRepository.FindAsync(id).ConfigureAwait(false);

                    return new NameValueCacheItem()
                    {
                        Name = id.ToString(),
                        Value = supplier?.SupplierName ?? string.Empty
                    };
                }).ConfigureAwait(false); ;

            // Falls back to an empty string if the cache hands back no item.
            return cacheItem?.Value ?? string.Empty;
        }

        private async Task<string?> GetFactoryNameAsync(Guid id)
        {
            // Works like the supplier lookup, but against the factory repository, and it writes to
            // the same cache under the bare id text.
            var cacheItem = await NameValueCache.GetOrAddAsync(
                id.ToString(),
                async () =>
                {
                    var factory = await _productFactoryRepository.FindAsync(id).ConfigureAwait(false);

                    return new NameValueCacheItem()
                    {
                        Name = id.ToString(),
                        Value = factory?.FactoryName ?? string.Empty
                    };
                }).ConfigureAwait(false); ;

            // Falls back to an empty string if the cache hands back no item.
            return cacheItem?.Value ?? string.Empty;
        }
    }
}
