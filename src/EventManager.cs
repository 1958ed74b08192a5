/*
 * Defines pooled event message types. Each message is taken from a per-type pool, filled in, and
 * handed back by its Dispose, which clears its fields before returning it. MessageBase's static
 * helpers forward to Pool<T>. Static members of a generic type exist once per closed type, so each
 * message class has its own separate pool. Classes with private setters are filled through their
 * own Obtain overloads; classes with public fields are obtained with MessageBase.Obtain<T>() and
 * then assigned directly. Once Dispose has run, the pool may hand the instance out again, so a
 * holder must not keep or read it afterwards.
 */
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
        // Delegates to the pool for the exact type T, so Obtain<DayChangedMessage>() and
        // Obtain<PlaySfxMessage>() draw from different pools.
        return Pool<T>.Obtain();
    }

    /// <summary>
    /// 释放消息实例回池中
    /// </summary>
    /// <typeparam name="T">消息类型</typeparam>
    /// <param name="message">要释放的消息实例</param>
    public static void Free<T>(T message) where T : MessageBase, new()
    {
        // T must be the message's own type for the instance to land back in the pool it came from;
        // the Dispose methods get this by calling Free(this), which infers T from the class the
        // call sits in.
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
        // Only the pool of the closed type T is cleared; pools for other message types keep their
        // caches.
        Pool<T>.ClearCache();
    }
}

/// <summary>
/// 天数变化事件消息
/// </summary>
public class DayChangedMessage : MessageBase, IDisposable
{
    /// <summary>
    /// There is no typed Obtain here, so callers get an instance from
    /// MessageBase.Obtain&lt;DayChangedMessage&gt;() and set both public fields themselves.
    /// </summary>
    public int previousDay;
    public int newDay;

    public void Dispose()
    {
        // Fields are zeroed before Free so that a reused instance does not carry the previous
        // values into its next use.
        previousDay = 0;
        newDay = 0;
        Free(this);
    }
}

/// <summary>
/// 播放音效消息
/// </summary>
public class PlaySfxMessage : MessageBase, IDisposable
{
    public SfxType Type { get; private set; }

    /// <summary>
    /// Type is assigned after obtaining, so whatever value a pooled instance held is overwritten
    /// before it is returned.
    /// </summary>
    public static PlaySfxMessage Obtain(SfxType type)
    {
        var message = MessageBase.Obtain<PlaySfxMessage>();
        message.Type = type;
        return message;
    }

    public void Dispose()
    {
        Type = SfxType.None;
        Free(this);
    }
}

/// <summary>
/// 金币变化事件消息
/// </summary>
public class CoinsChangedMessage : MessageBase, IDisposable
{
    public int NewCoins { get; private set; }

    public static CoinsChangedMessage Obtain(int newCoins)
    {
        var message = MessageBase.Obtain<CoinsChangedMessage>();
        message.NewCoins = newCoins;
        return message;
    }

    public void Dispose()
    {
        NewCoins = 0;
        Free(this);
    }
}

/// <summary>
/// 回合变化事件消息
/// </summary>
public class RoundChangedMessage : MessageBase, IDisposable
{
    public int previousRound;
    public int newRound;
    public RoundType roundType;

    public void Dispose()
    {
        previousRound = 0;
        newRound = 0;
        roundType = default;
        Free(this);
    }
}

/// <summary>
/// 场景组切换事件消息
/// </summary>
public class SceneSwitchedMessage : MessageBase, IDisposable
{
    public int previousIndex; // -1 表示首次切换
    public int newIndex;

    public void Dispose()
    {
        // Dispose resets previousIndex to 0, not -1, so a sender reusing this instance has to
        // assign previousIndex explicitly every time, including on the first switch.
        previousIndex = 0;
        newIndex = 0;
        Free(this);
    }
}

/// <summary>
/// 聚焦状态变化事件消息
/// </summary>
public class FocusStateChangedMessage : MessageBase, IDisposable
{
    public bool IsEntering { get; private set; }
    public JadeiteRough FocusedJade { get; private set; }

    public static FocusStateChangedMessage Obtain(bool isEntering, JadeiteRough focusedJade)
    {
        var message = MessageBase.Obtain<FocusStateChangedMessage>();
        message.IsEntering = isEntering;
        message.FocusedJade = focusedJade;
        return message;
    }

    public void Dispose()
    {
        IsEntering = false;
        // Clearing the reference means the instance no longer holds on to the jade object while it
        // waits in the pool; the Item and Jade resets in the messages below do the same.
        FocusedJade = null;
        Free(this);
    }
}

/// <summary>
/// 顾客到店事件消息
/// </summary>
public class CustomerArrivalMessage : MessageBase, IDisposable
{
    public JewelryItemData Item { get; private set; }
    public int Price { get; private set; }

    public static CustomerArrivalMessage Obtain(JewelryItemData item, int price)
    {
        var message = MessageBase.Obtain<CustomerArrivalMessage>();
        message.Item = item;
        message.Price = price;
        return message;
    }

    public void Dispose()
    {
        Item = null;
        Price = 0;
        Free(this);
    }
}

/// <summary>
/// 顾客到访计数变化事件消息
/// </summary>
public class VisitCountChangedMessage : MessageBase, IDisposable
{
    public int Visited { get; private set; }
    public int Total { get; private set; }

    public static VisitCountChangedMessage Obtain(int visited, int total)
    {
        var message = MessageBase.Obtain<VisitCountChangedMessage>();
        message.Visited = visited;
        message.Total = total;
        return message;
    }

    public void Dispose()
    {
        Visited = 0;
        Total = 0;
        Free(this);
    }
}

/// <summary>
/// 收藏家出价事件消息
/// </summary>
public class BidOfferedMessage : MessageBase, IDisposable
{
    public int Price { get; private set; }
    public JadeiteRough Jade { get; private set; }

    public static BidOfferedMessage Obtain(int price, JadeiteRough jade)
    {
        var message = MessageBase.Obtain<BidOfferedMessage>();
        message.Price = price;
        message.Jade = jade;
        return message;
    }

    public void Dispose()
    {
        Price = 0;
        Jade = null;
        Free(this);
    }
}

/// <summary>
/// 游戏结局事件消息
/// </summary>
public class GameEndingMessage : MessageBase, IDisposable
{
    public bool isGoodEnding;

    public void Dispose()
    {
        isGoodEnding = false;
        Free(this);
    }
}

/// <summary>
/// 显示对话框消息
/// </summary>
public class ShowDialogMessage : MessageBase, IDisposable
{
    public Type dialogType; // 对话框类型（BaseUI 子类）

    public void Dispose()
    {
        dialogType = null;
        Free(this);
    }
}

/// <summary>
/// 玉石套形实例变化事件消息
/// </summary>
public class JadeShapeInstancesChangedMessage : MessageBase, IDisposable
{
    /// <summary>
    /// This message carries no data, so obtaining it only takes an instance from its pool, and
    /// Dispose has nothing to reset before freeing it.
    /// </summary>
    public static JadeShapeInstancesChangedMessage Obtain()
    {
        return MessageBase.Obtain<JadeShapeInstancesChangedMessage>();
    }

    public void Dispose()
    {
        Free(this);
    }
}
