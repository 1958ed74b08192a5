using System.Collections.Generic;

namespace GalreMex.Utils
{
    /// <summary>
    /// 按类型缓存实例的简单对象池
    /// </summary>
    /// <typeparam name="T">池化类型</typeparam>
    public static class Pool<T> where T : class, new()
    {
        private static readonly Stack<T> _cache = new Stack<T>();

        /// <summary>
        /// 取出一个实例：优先复用已释放的实例，没有时新建
        /// </summary>
        public static T Obtain()
        {
            T item = _cache.Count > 0 ? _cache.Pop() : new T();
            if (item is IPoolable poolable)
            {
                poolable.Reset();
            }
            return item;
        }

        /// <summary>
        /// 释放实例回池中
        /// </summary>
        public static void Free(T item)
        {
            // A freed instance is cached once, so two Obtain calls never share it
            if (item == null || _cache.Contains(item))
                return;

            _cache.Push(item);
        }

        /// <summary>
        /// 清空缓存的实例
        /// </summary>
        public static void ClearCache()
        {
            _cache.Clear();
        }
    }
}
