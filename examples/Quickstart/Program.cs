using RenriTia.ConcurrentAsyncCache;

var cache = new Cache<string>();
var calls = 0;

async Task<string> LoadGreetingAsync(CancellationToken token)
{
    Interlocked.Increment(ref calls);
    await Task.Delay(100, token);
    return "Hello, cache!";
}

// ten callers ask for the same key at once; the factory runs once for all of them
var values = await Task.WhenAll(Enumerable.Range(0, 10).Select(_ => cache.GetOrAddAsync("greeting", LoadGreetingAsync)));

Console.WriteLine($"Value: {values[0]}");
Console.WriteLine($"Factory calls: {calls}");
