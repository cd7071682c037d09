/*
 * Copies each product's icon from its product image rows onto the product record, either for a
 * given set of product ids or for every product that has an image row. Both methods split the ids
 * into batches of productImageIconBatchSize and run one joined query per batch. Each batch is
 * saved on the shared _context and its change tracker is cleared before the next batch, with a
 * progress line logged each time.
 */
using AutoMapper;
using Dtos;
using Entities.Entities;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using NLog;

namespace SyncClient
{
    public partial class SyncClient
    {
        public async Task UpdateProductImageIcons(IEnumerable<string> productIds)
        {
            try
            {
                // Blank and repeated ids are dropped, and an empty list returns before any query
                // runs.
                var productIdList = productIds.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().ToList();
                if (productIdList.Count == 0) return;

                int updatedCount = 0;
                int batchNumber = 0;

                // If the batch size were 100, 250 ids would run as batches of 100, 100 and 50.
                foreach (var productIdsBatch in productIdList.Chunk(productImageIconBatchSize))
                {
                    batchNumber++;
                    var productIdsToUpdate = productIdsBatch.ToList();

                    // This is an inner join, so products with no image row are skipped. A product
                    // with several image rows appears once per row, and the last row in result
                    // order sets its icon.
                    var productsToUpdate = await _context.Products
                        .Where(product => productIdsToUpdate.Contains(product.ProductId))
                        .Join(_context.ProductImages, product => product.ProductId, productImage => productImage.ProductId,
                              (product, productImage) => new { product, productImage })
                        .ToListAsync();

                    foreach (var item in productsToUpdate)
                    {
                        if (item.product.ImageIcon != item.productImage.ProductImageIcon)
                        {
                            item.product.ImageIcon = item.productImage.ProductImageIcon;
                        }
                    }

                    // Counts every distinct matched product, including ones whose icon already
                    // matched, so this can exceed the rows actually changed.
                    var batchUpdatedCount = productsToUpdate.Select((x) => x.product.ProductId).Distinct().Count();

                    await _context.SaveChangesAsync();
                    // Detaching the saved entities keeps the shared context from piling up tracked
                    // rows across batches.
                    _context.ChangeTracker.Clear();
                    updatedCount += batchUpdatedCount;

                    _logger.LogInformation("Updated Product ImageIcon batch {BatchNumber}: {UpdatedCount} products, total updated {TotalUpdated}", batchNumber, batchUpdatedCount, updatedCount);
                }
            }
            catch (Exception ex)
            {
                // The error is logged and not rethrown, and batches saved before the failure stay
                // saved.
                _logger.LogError(ex, "Error setting product image icons");
            }
        }
        private async Task SetProductImageIconsAsync()
        {
            try
            {
                // The ids come from the image table, so every product that has an image row is
                // covered.
                var productIds = await _context.ProductImages
                   .AsNoTracking()
                   .Select(x => x.ProductId)
                   .Distinct()
                   .ToListAsync();

                int updatedCount = 0;
                int batchNumber = 0;

                foreach (var productIdsBatch in productIds.Chunk(productImageIconBatchSize))
                {
                    batchNumber++;
                    var productIdsToUpdate = productIdsBatch.ToList();

                    var productsToUpdate = await _context.Products
                        .Where(product => productIdsToUpdate.Contains(product.ProductId))
                        .Join(_context.ProductImages, product => product.ProductId, productImage => productImage.ProductId,
                              (product, productImage) => new { product, productImage })
                        .ToListAsync();

                    foreach (var item in productsToUpdate)
                    {
                        // The icon is assigned here without first comparing it to the current
                        // value.
                        item.product.ImageIcon = item.productImage.ProductImageIcon;
                    }

                    var batchUpdatedCount = productsToUpdate.Select((x) => x.product.ProductId).Distinct().Count();

                    await _context.SaveChangesAsync();
                    _context.ChangeTracker.Clear();
                    updatedCount += batchUpdatedCount;

                    _logger.LogInformation("Updated Product ImageIcon batch {BatchNumber}: {UpdatedCount} products, total updated {TotalUpdated}", batchNumber, batchUpdatedCount, updatedCount);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"Error with exception: {ex}");
            }
        }
    }
}
