/*
 * Pushes untransferred invoices, with their details, to a remote HTTP endpoint one at a time and
 * stamps each success with a transfer time. An invoice waits until its contact has been
 * transferred, so contacts go out first. Failures are logged and left unstamped for a later run.
 */
using AutoMapper;
using Dtos;
using Entities.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Net.Http.Json;
using System.Text.Json;

namespace SyncClient;

public partial class SyncClient
{
    public async Task SyncOutInvoicesHQR()
    {
        _logger.LogInformation("Starting SyncOutInvoicesHQR");
        // Invoices with no matching contact still pass; only a matched contact whose TransferTime
        // is null holds one back.
        var invoices = await _context.Invoices.Include(x => x.InvoiceDetails).Where(x => x.TransferTime == null).GroupJoin(_context.Contacts,
            i => i.ContactId,
            c => c.ContactId,
            (i, c) => new { Invoice = i, Contact = c.FirstOrDefault() }).Where(x => x.Contact == null || x.Contact.TransferTime != null).Select(x => x.Invoice).ToListAsync();

        _logger.LogInformation($"Found {invoices.Count} invoices.");
        foreach (var invoice in invoices)
        {
            try
            {
                var dto = _mapper.Map<InvoiceDto>(invoice);
                var json = JsonSerializer.Serialize(dto, _jsonOptions);
                _logger.LogDebug(json);
                // The DTO is posted directly; the JSON string above is only logged.
                var result = await client.PostAsJsonAsync("Invoices", dto, _jsonOptions);
                if (result.IsSuccessStatusCode)
                {
                    _logger.LogInformation($"Invoice with id:{dto.InvoiceId} with {dto.InvoiceDetails.Count} invoice details synced successfully.");
                    invoice.TransferTime = DateTime.Now;
                }
                else
                {
                    _logger.LogError(result.Content.ReadAsStringAsync().Result);
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e.ToString());
            }
        }
        // A single save commits all stamps; if it fails, posted invoices stay unstamped and are
        // sent again next run.
        await _context.SaveChangesAsync();
        _logger.LogInformation("Ended SyncOutInvoicesHQR");
    }
}
