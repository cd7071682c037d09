using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using AutoMapper;
using Entities.Tables.Personnel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PersonnelSystem.Context;

namespace SyncClient;

public partial class SyncClient
{
    private readonly partial record struct BulkUpsertResult;

    /// <summary>
    /// Maps one DTO property to its entity property and table column; IsPrimaryKey marks columns
    /// used to match existing rows for update.
    /// </summary>
    private sealed record BulkSyncColumn(PropertyInfo DtoProperty, string EntityPropertyName, string ColumnName, bool IsPrimaryKey);
}
