/*
 * Exercises the typed caches SingleItemCache, ItemCache, CollectionCache and MultiCollectionCache.
 * The collection caches take a selector for the item key, and MultiCollectionCache also one for
 * the collection key, so each item is filed both by Id and under its collection. The tests check
 * that single-item edits, moves and whole-collection loads keep those two views in step, and that
 * null items follow NullItemBehavior. Returns wraps a fixed value as a factory, and Ids sorts item
 * ids so assertions ignore ordering.
 */
using RenriTia.ConcurrentAsyncCache;
using RenriTia.ConcurrentAsyncCache.Specialized;
using Xunit;

namespace RenriTia.ConcurrentAsyncCache.Tests;

public class SpecializedCacheTests
{
    /// <summary>
    /// Id is the item key and Group is the collection key the multi-collection tests select; Name
    /// tells an update apart from the item it replaced.
    /// </summary>
    public record Item(int Id, string Group, string Name = "");

    static Func<CancellationToken, Task<T>> Returns<T>(T value) => _ => Task.FromResult(value);

    static IEnumerable<int> Ids(IEnumerable<Item> items) => items.Select(i => i.Id).OrderBy(id => id);

    /// <summary>
    /// Gives null when no collection is held.
    /// </summary>
    static List<Item> Collection(CollectionCache<int, Item> cache) => cache.TryGetCollection(out var items) ? items : null;

    static List<Item> Collection(MultiCollectionCache<int, string, Item> cache, string key) => cache.TryGetCollection(key, out var items) ? items : null;

    [Fact]
    public async Task SingleItemCacheHoldsOneValueWithItsDefaults()
    {
        var cache = new SingleItemCache<string>();
        Assert.False(cache.TryGet(out _));

        // GetOrAddAsync keeps the first value "a" and ignores the second factory, while
        // AddOrUpdateAsync replaces it with "c".
        Assert.Equal("a", await cache.GetOrAddAsync(Returns("a")));
        Assert.Equal("a", await cache.GetOrAddAsync(Returns("b")));
        Assert.Equal("c", await cache.AddOrUpdateAsync(Returns("c")));
        cache.AddOrUpdate("d");
        Assert.True(cache.TryGet(out var value));
        Assert.Equal("d", value);

        // A value stored without an expiration after this line takes the new default, so "e" is
        // gone after 150 ms.
        cache.DefaultExpiration = TimeSpan.FromMilliseconds(30);
        cache.AddOrUpdate("e");
        await Task.Delay(150);
        Assert.False(cache.TryGet(out _));
    }

    [Fact]
    public async Task ItemCacheKeepsTypedItemsByKey()
    {
        var cache = new ItemCache<int, string>();
        Assert.True(cache.TryAdd(1, "one"));
        Assert.False(cache.TryAdd(1, "uno"));
        Assert.Equal("two", cache.AddOrUpdate(2, "two"));
        Assert.True(cache.TryGet(1, out var value));
        Assert.Equal("one", value);
        Assert.Equal(new[] { 1, 2 }, cache.Keys.OrderBy(k => k));
        Assert.Equal(new[] { "one", "two" }, cache.Items.OrderBy(i => i));

        Assert.True(cache.TryRemove(1, out value));
        Assert.Equal("one", value);
        Assert.Equal("three", await cache.GetOrAddAsync(3, Returns("three")));
        // On a live key GetOrAddAsync keeps "three"; only AddOrUpdateAsync swaps in "drei".
        Assert.Equal("three", await cache.GetOrAddAsync(3, Returns("drei")));
        Assert.Equal("drei", await cache.AddOrUpdateAsync(3, Returns("drei")));
        Assert.Equal(new[] { "drei", "two" }, cache.Items.OrderBy(i => i));
    }

    [Fact]
    public async Task CollectionCacheKeepsItsCollectionAndItemsInStep()
    {
        var cache = new CollectionCache<int, Item>(i => i.Id);
        Assert.False(cache.HasCollection());

        // Loading the collection also files each item under its Id, so TryGet finds item 1 right
        // away.
        var loaded = await cache.GetOrAddCollectionAsync(Returns(new List<Item> { new(1, "g"), new(2, "g") }));
        Assert.Equal(new[] { 1, 2 }, Ids(loaded));
        Assert.True(cache.HasCollection());
        Assert.True(cache.TryGet(1, out var item));
        Assert.Equal(1, item.Id);

        // Single-item edits reach the cached collection: ids 1,2 become 1,2,3 after the add, 1,3
        // after the remove, 1,3,4 after the load, and 1,4 once a null result is stored for 3, with
        // 1 renamed.
        Assert.True(cache.TryAdd(new Item(3, "g")));
        cache.AddOrUpdate(new Item(1, "g", "renamed"));
        Assert.True(cache.TryRemove(2, out _));
        Assert.Equal(4, (await cache.GetOrAddItemAsync(4, Returns(new Item(4, "g")))).Id);
        Assert.Null(await cache.AddOrUpdateItemAsync(3, Returns<Item>(null)));

        var collection = Collection(cache);
        Assert.Equal(new[] { 1, 4 }, Ids(collection));
        Assert.Equal("renamed", collection.Single(i => i.Id == 1).Name);
        // The predicate overload searches the items and finds the renamed item 1.
        Assert.True(cache.TryGet(i => i.Name == "renamed", out item));
        Assert.Equal(1, item.Id);
    }

    [Fact]
    public async Task CollectionCacheLoadReplacesTheItems()
    {
        var cache = new CollectionCache<int, Item>(i => i.Id);
        cache.AddOrUpdateCollection(new[] { new Item(1, "g"), new Item(2, "g") });

        // A reload replaces the items rather than merging: 1 and 2 drop out and only 3 remains;
        // the synchronous AddOrUpdateCollection below does the same with 5.
        var reloaded = await cache.AddOrUpdateCollectionAsync(Returns(new List<Item> { new(3, "g") }));
        Assert.Equal(new[] { 3 }, Ids(reloaded));
        Assert.False(cache.TryGet(1, out _));
        Assert.Equal(new[] { 3 }, Ids(cache.Items));

        Assert.Equal(new[] { 5 }, Ids(cache.AddOrUpdateCollection(new[] { new Item(5, "g") })));
        Assert.Equal(new[] { 5 }, Ids(Collection(cache)));
        Assert.False(cache.TryGet(3, out _));
    }

    [Fact]
    public async Task CollectionCacheNullItemsThrowOrAreRemoved()
    {
        var cache = new CollectionCache<int, Item>(i => i.Id);
        // By default a null item is rejected: the synchronous call throws ArgumentException, the
        // async load wraps it in CacheOperationFailedException, and TryAdd(null) throws
        // ArgumentNullException.
        Assert.Throws<ArgumentException>(() => cache.AddOrUpdateCollection(new[] { new Item(1, "g"), null }));
        var error = await Assert.ThrowsAsync<CacheOperationFailedException>(() => cache.GetOrAddCollectionAsync(Returns(new List<Item> { null })));
        Assert.IsType<ArgumentException>(error.InnerException);
        Assert.Throws<ArgumentNullException>(() => cache.TryAdd(null));

        // Under Remove the null is dropped and the rest of the collection is kept.
        cache.NullItemBehavior = NullItemBehavior.Remove;
        Assert.Equal(new[] { 1 }, Ids(cache.AddOrUpdateCollection(new[] { new Item(1, "g"), null })));
    }

    [Fact]
    public async Task MultiCollectionCacheKeepsEachCollectionAndItsItemsInStep()
    {
        // Items are keyed by Id and grouped by Group, so "x" holds 1 and 2 and "y" holds 3.
        var cache = new MultiCollectionCache<int, string, Item>(i => i.Id, i => i.Group);
        await cache.GetOrAddCollectionAsync("x", Returns(new List<Item> { new(1, "x"), new(2, "x") }));
        await cache.GetOrAddCollectionAsync("y", Returns(new List<Item> { new(3, "y") }));
        Assert.True(cache.HasCollection("x"));
        Assert.False(cache.HasCollection("z"));
        Assert.True(cache.TryGet(2, out var item));
        Assert.Equal("x", item.Group);

        // Trace: adding 4 gives x = 1,2,4; removing 2 gives 1,4; loading 5 gives y = 3,5; storing
        // null for 4 leaves x = 1.
        Assert.True(cache.TryAdd(new Item(4, "x")));
        Assert.True(cache.TryRemove(2, out _));
        Assert.Equal(5, (await cache.GetOrAddItemAsync(5, Returns(new Item(5, "y")))).Id);
        Assert.Null(await cache.AddOrUpdateItemAsync(4, Returns<Item>(null)));
        Assert.True(cache.TryGet(i => i.Id == 5, out item));

        Assert.Equal(new[] { 1 }, Ids(Collection(cache, "x")));
        Assert.Equal(new[] { 3, 5 }, Ids(Collection(cache, "y")));
    }

    [Fact]
    public async Task MultiCollectionCacheMovesItemsAndEvictsRemovedCollections()
    {
        var cache = new MultiCollectionCache<int, string, Item>(i => i.Id, i => i.Group);
        cache.AddOrUpdateCollection("x", new[] { new Item(1, "x"), new Item(2, "x") });
        cache.AddOrUpdateCollection("y", new[] { new Item(3, "y") });

        // Changing an item's Group moves it: 1 goes to "y" and 3 to "x", leaving x = 2,3 and y =
        // 1.
        cache.AddOrUpdate(new Item(1, "y"));
        await cache.AddOrUpdateItemAsync(3, Returns(new Item(3, "x")));
        Assert.Equal(new[] { 2, 3 }, Ids(Collection(cache, "x")));
        Assert.Equal(new[] { 1 }, Ids(Collection(cache, "y")));

        // Removing "y" also drops its item 1 from the item lookup, while 3, now in "x", stays.
        Assert.True(cache.TryRemoveCollection("y"));
        Assert.False(cache.HasCollection("y"));
        Assert.False(cache.TryGet(1, out _));
        Assert.True(cache.TryGet(3, out _));

        // Reloading "x" replaces 2 and 3 with 7, and with "y" gone Items holds only 7.
        var reloaded = await cache.AddOrUpdateCollectionAsync("x", Returns(new List<Item> { new(7, "x") }));
        Assert.Equal(new[] { 7 }, Ids(reloaded));
        Assert.False(cache.TryGet(2, out _));
        Assert.Equal(new[] { 7 }, Ids(cache.Items));
    }

    [Fact]
    public void MultiCollectionCacheNullItemsThrowOrAreRemoved()
    {
        var cache = new MultiCollectionCache<int, string, Item>(i => i.Id, i => i.Group);
        // The same null-item rules as CollectionCache apply here: rejected by default, dropped
        // under Remove.
        Assert.Throws<ArgumentException>(() => cache.AddOrUpdateCollection("x", new[] { new Item(1, "x"), null }));

        cache.NullItemBehavior = NullItemBehavior.Remove;
        Assert.Equal(new[] { 1 }, Ids(cache.AddOrUpdateCollection("x", new[] { new Item(1, "x"), null })));
    }
}
