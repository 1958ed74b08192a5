using UnityEngine;

/// <summary>
/// A generic interface for poolable objects.
/// </summary>
public interface IPoolable
{
    /// <summary>
    /// Called when the object is retrieved from the pool. Use this to reset the object's state to its default values.
    /// </summary>
    void Reset();
}
