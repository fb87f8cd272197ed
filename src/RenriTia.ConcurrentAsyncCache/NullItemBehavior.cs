namespace RenriTia.ConcurrentAsyncCache;

/// <summary>Defines the behavior of a cache when encountering a null item.</summary>
public enum NullItemBehavior
{
    /// <summary>Throw an exception when encountering a null item.
    /// Provides a strong Design by Contract (DbC) guarantee that  
    /// a null retrieved item is an exceptional scenario.</summary>
    Throw,

    /// <summary>Remove null items.</summary>
    Remove
}
