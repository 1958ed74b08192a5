/*
 * Keeps listeners in lists per channel name; the overloads without a channel all use the default
 * channel. Instance creates the single manager on first call. Dispatch hands the message to each
 * listener still registered in the channel, working from a copy of the list, and then disposes the
 * message if it is IDisposable.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// 消息管理器：按频道保存监听者，并把消息分发给频道内的所有监听者
/// </summary>
public class MessageManager : IMessageDispatcher
{
    private const string DEFAULT_CHANNEL = "default"; // 不带频道的调用使用的频道

    /// <summary>
    /// 全局实例，首次调用 Instance() 时创建
    /// </summary>
    public static MessageManager _manager;

    /// <summary>
    /// A channel's list is created on its first listener and is kept afterwards; Clear only empties
    /// it.
    /// </summary>
    private readonly Dictionary<string, List<IMessageUnit>> _listeners = new Dictionary<string, List<IMessageUnit>>();

    /// <summary>
    /// 获取全局实例，不存在时创建
    /// </summary>
    public static MessageManager Instance()
    {
        if (_manager == null)
        {
            _manager = new MessageManager();
        }
        return _manager;
    }

    public void AddListener(IMessageUnit unit)
    {
        AddListener(unit, DEFAULT_CHANNEL);
    }

    public void RemoveListener(IMessageUnit unit)
    {
        RemoveListener(unit, DEFAULT_CHANNEL);
    }

    public void AddListener(IMessageUnit unit, string channel)
    {
        if (unit == null)
            return;

        // Adding a null unit does nothing.
        if (!_listeners.TryGetValue(channel, out List<IMessageUnit> units))
        {
            units = new List<IMessageUnit>();
            _listeners[channel] = units;
        }

        // A unit is registered once per channel
        if (!units.Contains(unit))
            units.Add(unit);
    }

    public void RemoveListener(IMessageUnit unit, string channel)
    {
        // Removing from an unknown channel, or removing a unit that is not there, does nothing.
        if (_listeners.TryGetValue(channel, out List<IMessageUnit> units))
            units.Remove(unit);
    }

    public void Clear()
    {
        Clear(DEFAULT_CHANNEL);
    }

    public void Clear(string channel)
    {
        if (_listeners.TryGetValue(channel, out List<IMessageUnit> units))
            units.Clear();
    }

    public void Dispatch(IMessage message)
    {
        Dispatch(message, DEFAULT_CHANNEL);
    }

    /// <summary>
    /// 把消息交给频道内每个监听者处理，处理完后释放消息（IDisposable 的消息回到对象池）
    /// </summary>
    public void Dispatch(IMessage message, string channel)
    {
        // A null message returns at once, with nothing to dispose.
        if (message == null)
            return;

        if (_listeners.TryGetValue(channel, out List<IMessageUnit> units))
        {
            // Iterate a copy so listeners may add or remove themselves while handling
            IMessageUnit[] snapshot = units.ToArray();
            foreach (IMessageUnit unit in snapshot)
            {
                // Skip units removed by an earlier listener of this dispatch
                if (units.Contains(unit))
                    unit.HandleMessage(message);
            }
        }

        // The message is disposed even when the channel has no listeners, so a listener must not
        // keep a disposable message after HandleMessage returns.
        if (message is IDisposable disposable)
            disposable.Dispose();
    }
}
