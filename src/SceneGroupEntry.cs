using Cinemachine;
using UnityEngine;
/// <summary>
/// 单个场景组的配置条目
/// </summary>
[System.Serializable]
public struct SceneGroupEntry
{
    /// <summary>
    /// Serializable so entries can be filled in the Inspector. Either field may be left null.
    /// </summary>
    public CinemachineVirtualCamera vcam; // 虚拟相机
    public GameObject uiPanel;            // UI面板
}
