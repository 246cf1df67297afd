using Jalrinix.SparePartManagement.ProductFactories;
using Jalrinix.SparePartManagement.Products.Dtos;
using Jalrinix.SparePartManagement.Suppliers;
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Distributed;
using Volo.Abp.Caching;
using Volo.Abp.DependencyInjection;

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

        protected IDistributedCache<NameValueCacheItem> NameValueCache { get; }

        public ProductMapHelper(
            IProductRepository productRepository,
            ISupplierRepository supplierRepository, 
            IProductFactoryRepository productFactoryRepository,
            IDistributedCache<NameValueCacheItem> nameValueCache)
        {
            this._productRepository = productRepository;
            _supplierRepository = supplierRepository;
            NameValueCache = nameValueCache;
            this._productFactoryRepository = productFactoryRepository;
        }

        /// <summary>
        /// Fills only the names whose identifiers are set; a null identifier leaves the matching
        /// name on the DTO untouched.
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

        private async Task<string?> GetSupplierNameAsync(Guid id)
        {
            // Keyed by the identifier's string form; the repository is queried only on a cache
            // miss.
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

            // Never returns null: a missing cache item or value becomes an empty string.
            return cacheItem?.Value ?? string.Empty;
        }

        private async Task<string?> GetFactoryNameAsync(Guid id)
        {
            // Uses the same cache and the same key format as the supplier lookup.
            var cacheItem = await NameValueCache.GetOrAddAsync(
                id.ToString(),
                async () =>
                {
                    var supplier = await _productFactoryRepository.FindAsync(id).ConfigureAwait(false);

                    return new NameValueCacheItem()
                    {
                        Name = id.ToString(),
                        Value = supplier?.FactoryName ?? string.Empty
                    };
                }).ConfigureAwait(false); ;

            return cacheItem?.Value ?? string.Empty;
        }
    }
}
