using System;
using GalreMex.Utils;

/// <summary>
/// 消息基类，使用池化管理
/// </summary>
public class MessageBase : IMessage
{
    /// <summary>
    /// 从池中获取消息实例
    /// </summary>
    /// <typeparam name="T">消息类型</typeparam>
    /// <returns>消息实例</returns>
    public static T Obtain<T>() where T : MessageBase, new()
    {
        // Instances are reused, so fields may keep values from earlier use unless reset before
        // Free.
        return Pool<T>.Obtain();
    }

    /// <summary>
    /// 释放消息实例回池中
    /// </summary>
    /// <typeparam name="T">消息类型</typeparam>
    /// <param name="message">要释放的消息实例</param>
    public static void Free<T>(T message) where T : MessageBase, new()
    {
        Pool<T>.Free(message);
    }

    /// <summary>
    /// 清除指定类型的对象池缓存
    /// </summary>
    /// <typeparam name="T">要清除的消息类型</typeparam>
    /// <remarks>
    /// 调用此方法会清空对象池中指定类型的所有缓存实例
    /// </remarks>
    public static void Clear<T>() where T : MessageBase, new()
    {
        Pool<T>.ClearCache();
    }
}

/// <summary>
/// 天数变化事件消息
/// </summary>
public class DayChangedMessage : MessageBase, IDisposable
{
    public int previousDay;
    public int newDay;

    public void Dispose()
    {
        previousDay = 0;
        newDay = 0;
        // Fields are zeroed before returning to the pool so the next Obtain sees clean values; do
        // not use the message after Dispose.
        Free(this);
    }
}
