/*
 * Checks the operation catalog: how a text argument becomes a SyncOperation, which store modes
 * each entry accepts, and how the named explicit operations are kept apart from the enum-backed
 * ones. TryParse and ResolveOrDefault are tested side by side, so the difference between a refused
 * parse and a defaulted one stays visible.
 */
using SyncClient;
using Xunit;

public class SyncOperationCatalogTests
{
    /// <summary>
    /// "3" is read as a number and maps to SyncOutSS, while "9" in the next theory is refused, so a
    /// numeric string passes only when it matches a defined operation; names match in any letter
    /// case.
    /// </summary>
    [Theory]
    [InlineData("syncoutpos", SyncOperation.SyncOutPos)]
    [InlineData("MASTERSYNC", SyncOperation.MasterSync)]
    [InlineData("3", SyncOperation.SyncOutSS)]
    public void TryParse_takes_a_name_in_any_case_or_a_number(string value, SyncOperation expected)
    {
        Assert.True(SyncOperationCatalog.TryParse(value, out var operation));
        Assert.Equal(expected, operation);
    }

    [Theory]
    [InlineData("SyncEverything")]
    [InlineData("9")]
    [InlineData(null)]
    public void An_unknown_operation_is_refused_and_resolves_to_SyncInPos(string? value)
    {
        Assert.False(SyncOperationCatalog.TryParse(value, out var operation));
        // On failure the out value is MasterSync, yet ResolveOrDefault falls back to SyncInPos, so
        // a caller that wants the fallback must use ResolveOrDefault rather than the out value.
        Assert.Equal(SyncOperation.MasterSync, operation);
        Assert.Equal(SyncOperation.SyncInPos, SyncOperationCatalog.ResolveOrDefault(value));
    }

    [Fact]
    public void Each_store_mode_compatibility_passes_its_own_modes()
    {
        var allStores = SyncOperationCatalog.Get(SyncOperation.SyncInPos);
        var standardOnly = SyncOperationCatalog.Get(SyncOperation.SyncOutReceipts);
        // This operation has no enum value, so it can only be found by name in ExplicitOperations.
        var multimarcaOnly = SyncOperationCatalog.ExplicitOperations.Single(x => x.Name == "SyncProductsForMultimarcaStore");

        // true stands for a multimarca store and false for a standard store, as the assertions on
        // the two restricted entries show.
        Assert.True(allStores.IsAvailableForStoreMode(true) && allStores.IsAvailableForStoreMode(false));
        Assert.True(standardOnly.IsAvailableForStoreMode(false));
        Assert.False(standardOnly.IsAvailableForStoreMode(true));
        Assert.True(multimarcaOnly.IsAvailableForStoreMode(true));
        Assert.False(multimarcaOnly.IsAvailableForStoreMode(false));
        Assert.Equal("standard stores only", standardOnly.StoreModeDescription);
    }

    [Fact]
    public void Explicit_operations_carry_their_store_modes_and_no_enum_value()
    {
        var explicitOperations = SyncOperationCatalog.ExplicitOperations;

        Assert.All(explicitOperations, x => Assert.Null(x.Operation));
        Assert.All(explicitOperations, x => Assert.Equal(SyncOperationCategory.Explicit, x.Category));
        Assert.Equal(SyncStoreModeCompatibility.AllStores, explicitOperations.First(x => x.Name == "GetTableUpdates").StoreModeCompatibility);
        Assert.Equal(SyncStoreModeCompatibility.StandardStoreOnly, explicitOperations.First(x => x.Name == "SyncProducts").StoreModeCompatibility);
        Assert.Equal(SyncStoreModeCompatibility.MultimarcaStoreOnly, explicitOperations.First(x => x.Name == "SyncInEntranceGoodsMultimarca").StoreModeCompatibility);
        // All equals ComplexOperations, so explicit operations are never listed in All.
        Assert.Equal(SyncOperationCatalog.ComplexOperations, SyncOperationCatalog.All);
        // Names must be unique because tests and callers look explicit operations up by name with
        // Single or First.
        Assert.Equal(explicitOperations.Count, explicitOperations.Select(x => x.Name).Distinct().Count());
        Assert.Equal(SyncStoreModeCompatibility.StandardStoreOnly, explicitOperations.Single(x => x.Name == "SyncOutStoreDayClose").StoreModeCompatibility);
    }
}
