// Stand-in for the engine's ObjectPool<T>: keeps released elements up to maxSize for reuse and destroys the rest.
using System;
using System.Collections.Generic;

namespace UnityEngine.Pool
{
    /// <summary>
    /// This pool has no CountAll, CountActive or CountInactive and no Get overload handing back a
    /// PooledObject, all of which Unity's ObjectPool offers.
    /// </summary>
    public class ObjectPool<T> : IDisposable where T : class
    {
        private readonly List<T> _inactive = new List<T>();
        private readonly Func<T> _createFunc;
        private readonly Action<T> _actionOnGet;
        private readonly Action<T> _actionOnRelease;
        private readonly Action<T> _actionOnDestroy;
        private readonly bool _collectionCheck;
        private readonly int _maxSize;

        public ObjectPool(Func<T> createFunc, Action<T> actionOnGet = null, Action<T> actionOnRelease = null,
            Action<T> actionOnDestroy = null, bool collectionCheck = true, int defaultCapacity = 10, int maxSize = 10000)
        {
            if (createFunc == null) throw new ArgumentNullException(nameof(createFunc));
            if (maxSize <= 0) throw new ArgumentException("Max Size must be greater than 0", nameof(maxSize));
            _createFunc = createFunc;
            _actionOnGet = actionOnGet;
            _actionOnRelease = actionOnRelease;
            _actionOnDestroy = actionOnDestroy;
            _collectionCheck = collectionCheck;
            _maxSize = maxSize;
        }

        /// <summary>The most recently released element, or a new one when none is kept.</summary>
        public T Get()
        {
            T element;
            if (_inactive.Count == 0)
                element = _createFunc();
            else
            {
                element = _inactive[_inactive.Count - 1];
                _inactive.RemoveAt(_inactive.Count - 1);
            }
            _actionOnGet?.Invoke(element);
            return element;
        }

        public void Release(T element)
        {
            if (_collectionCheck && _inactive.Contains(element))
                throw new InvalidOperationException("Trying to release an object that has already been released to the pool.");
            _actionOnRelease?.Invoke(element);
            if (_inactive.Count < _maxSize)
                _inactive.Add(element);
            else
                _actionOnDestroy?.Invoke(element);
        }

        /// <summary>Destroys the kept elements; elements handed out stay as they are.</summary>
        public void Clear()
        {
            if (_actionOnDestroy != null)
                foreach (var element in _inactive) _actionOnDestroy(element);
            _inactive.Clear();
        }

        public void Dispose() => Clear();
    }
}
