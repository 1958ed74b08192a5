/// <summary>
/// 消息监听单元接口（可注册到 MessageManager）
/// </summary>
public interface IMessageUnit : IMessageHandler
{
}
