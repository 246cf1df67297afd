/*
 * Caches one page of products with forms: the total match count and that page's items.
 */
using System.Collections.Generic;
using Jalrinix.SparePartManagement.Products.Dtos;

namespace Jalrinix.SparePartManagement.Products
{
    public class ProductWithFormsCacheItem
    {
        public int TotalCount { get; set; }

        public List<ProductWithFormsDto> Items { get; set; }
    }
}
