using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace SyncClient;

public partial class SyncClient
{
    /// <summary>
    /// Maps one DTO property to its entity property and table column; ExcludeFromChangeDetection
    /// keeps a column out of the update comparison, and TempSqlType types its temp-table column.
    /// </summary>
    private sealed record BulkSyncColumn(string EntityPropertyName, string ColumnName, PropertyInfo DtoProperty, bool IsGeneratedOnUpdate, bool ExcludeFromChangeDetection)
    {
        public string TempSqlType { get; init; } = string.Empty;
    }
}
