/// <summary>
/// 消息标记接口
/// </summary>
public interface IMessage
{
}
