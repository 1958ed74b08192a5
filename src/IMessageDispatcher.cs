/// <summary>
/// 消息调度器接口
/// </summary>
public interface IMessageDispatcher
{
    /// <summary>
    /// Each operation has a channel-taking overload beside the plain one, for add, remove, clear
    /// and dispatch.
    /// </summary>
    void AddListener(IMessageUnit unit);
    void RemoveListener(IMessageUnit unit);
    void AddListener(IMessageUnit unit, string channel);
    void RemoveListener(IMessageUnit unit, string channel);
    void Clear();
    void Clear(string channel);
    void Dispatch(IMessage message);
    void Dispatch(IMessage message, string channel);
}
