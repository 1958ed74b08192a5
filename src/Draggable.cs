using UnityEngine;

// 这个脚本为空 只用来给挂了碰撞体的物品 做一个是否是可拖拽物品的tag
public class Draggable : MonoBehaviour
{
    
}
