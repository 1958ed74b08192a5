/*
 * Generates a random gradient texture through GradientTextureGenerator with this component's own
 * Config and binds it to a texture property on a renderer's material. This runs at Start, from the
 * context menu, or from code. The component keeps the latest texture so it can destroy it before
 * making the next one and when the component itself is destroyed.
 */
using UnityEngine;

/// <summary>
/// 简化版玉质渐变应用组件
/// 提供简单的按钮接口和自动生成选项
/// </summary>
public class JadeGradientApplier : MonoBehaviour
{
    [Header("目标设置")]
    [Tooltip("要应用渐变的目标渲染器")]
    public Renderer targetRenderer;

    [Tooltip("Shader 中的渐变纹理属性名")]
    public string gradientPropertyName = "_GradientMap";

    [Header("生成配置")]
    [Tooltip("渐变生成配置")]
        public GradientTextureGenerator.Config config = new GradientTextureGenerator.Config();

    [Header("运行时控制")]
    [Tooltip("启动时自动生成")]
        public bool generateOnStart = true;

    [Tooltip("当前生成的纹理（只读）")]
    [SerializeField] private Texture2D currentTexture;

    /// <summary>
    /// 公开的纹理属性，供其他组件读取
    /// </summary>
    public Texture2D CurrentTexture => currentTexture;

    void Start()
    {
        // 自动模式：启动时生成
        if (generateOnStart)
        {
            GenerateAndApply();
        }
    }

    /// <summary>
    /// 生成并应用渐变纹理（供按钮或事件调用）
    /// </summary>
    [ContextMenu("生成新渐变")]
    public void GenerateAndApply()
    {
        // 验证目标渲染器
        if (targetRenderer == null)
        {
            // Falls back to a Renderer on the same GameObject; the result is stored in the field,
            // so later calls skip this lookup.
            targetRenderer = GetComponent<Renderer>();
        }

        if (targetRenderer == null)
        {
            Debug.LogWarning("[JadeGradientApplier] 没有找到目标渲染器！");
            return;
        }

        // 生成纹理（先销毁上一张，避免重复生成时泄漏）
        if (currentTexture != null)
        {
            // Destroy is only allowed in play mode, and the context menu can run this outside play
            // mode, so that path uses DestroyImmediate.
            if (Application.isPlaying)
                Destroy(currentTexture);
            else
                DestroyImmediate(currentTexture);
        }
        currentTexture = GradientTextureGenerator.GenerateRandomGradientTexture(config);

        // 应用到材质
        targetRenderer.material.SetTexture(gradientPropertyName, currentTexture);

        Debug.Log($"[JadeGradientApplier] 已生成新的渐变纹理并应用到 {targetRenderer.name}");
    }

    /// <summary>
    /// 使用自定义配置生成
    /// </summary>
    public void GenerateAndApply(GradientTextureGenerator.Config customConfig)
    {
        // The custom config replaces the stored one, so later calls without arguments keep using
        // it.
        config = customConfig;
        GenerateAndApply();
    }

    /// <summary>
    /// 清理资源
    /// </summary>
    void OnDestroy()
    {
        if (currentTexture != null)
        {
            if (Application.isPlaying)
                Destroy(currentTexture);
            else
                DestroyImmediate(currentTexture);
        }
    }
}
