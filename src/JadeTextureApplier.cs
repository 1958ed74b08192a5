/*
 * Generates a jade texture from the serialized config and assigns it to a named texture property
 * on a renderer's material, either at Start or through context-menu and shortcut calls. Every path
 * goes through GenerateAndApply, which resolves the renderer, destroys the texture this component
 * made last time, then generates and assigns a new one; OnDestroy releases the last one.
 */
using UnityEngine;

/// <summary>
/// 种水纹理应用组件
/// 挂载到需要应用纹理的游戏对象上，自动生成并应用种水纹理
/// </summary>
public class JadeTextureApplier : MonoBehaviour
{
    [Header("目标设置")]
    [Tooltip("材质上接收纹理的属性名")]
    public string texturePropertyName = "_NoiseTex";

    [Tooltip("要应用纹理的渲染器，为空则自动取当前物体")]
    public Renderer targetRenderer;

    [Header("生成配置")]
    public JadeTextureGenerator.Config config = new JadeTextureGenerator.Config();

    [Header("运行时")]
    [Tooltip("启动时自动生成")]
    public bool generateOnStart = true;

    /// <summary>
    /// Holds the only texture this component owns; it is destroyed before each replacement and in
    /// OnDestroy, so anything reading CurrentTexture must not keep it past the next generation.
    /// </summary>
    [SerializeField] private Texture2D _currentTexture;

    /// <summary>
    /// 当前生成的纹理
    /// </summary>
    public Texture2D CurrentTexture => _currentTexture;

    private void Start()
    {
        if (generateOnStart)
        {
            GenerateAndApply();
        }
    }

    /// <summary>
    /// 生成并应用种水纹理
    /// </summary>
    [ContextMenu("生成种水纹理")]
    public void GenerateAndApply()
    {
        EnsureRenderer();

        if (targetRenderer == null)
        {
            return;
        }

        // Releasing the previous texture first keeps repeated regeneration from piling up
        // textures; it runs only once a renderer has been found.
        CleanupTexture();

        _currentTexture = JadeTextureGenerator.Generate(config);
        targetRenderer.material.SetTexture(texturePropertyName, _currentTexture);

        Debug.Log($"[JadeTextureApplier] {config.jadeType} 种水纹理已应用到 {targetRenderer.name}");
    }

    /// <summary>
    /// 以指定类型生成并应用
    /// </summary>
    public void GenerateAndApply(JadeTextureGenerator.JadeType type)
    {
        // Overwrites the serialized type, so later argument-less GenerateAndApply calls and the
        // Inspector keep this choice.
        config.jadeType = type;
        GenerateAndApply();
    }

    /// <summary>
    /// 快捷：切换到玻璃种
    /// </summary>
    [ContextMenu("切换到 - 玻璃种")]
    public void SetGlass() => GenerateAndApply(JadeTextureGenerator.JadeType.Glass);

    /// <summary>
    /// 快捷：切换到冰种
    /// </summary>
    [ContextMenu("切换到 - 冰种")]
    public void SetIce() => GenerateAndApply(JadeTextureGenerator.JadeType.Ice);

    /// <summary>
    /// 快捷：切换到糯种
    /// </summary>
    [ContextMenu("切换到 - 糯种")]
    public void SetGlutinous() => GenerateAndApply(JadeTextureGenerator.JadeType.Glutinous);

    /// <summary>
    /// 快捷：切换到豆种
    /// </summary>
    [ContextMenu("切换到 - 豆种")]
    public void SetBean() => GenerateAndApply(JadeTextureGenerator.JadeType.Bean);

    private void EnsureRenderer()
    {
        if (targetRenderer == null)
        {
            targetRenderer = GetComponent<Renderer>();
        }

        if (targetRenderer == null)
        {
            Debug.LogWarning("[JadeTextureApplier] 没有找到目标渲染器！");
        }
    }

    private void CleanupTexture()
    {
        if (_currentTexture == null)
        {
            return;
        }

        // Destroy is deferred and meant for play mode; context-menu generation in the editor runs
        // outside play mode and needs DestroyImmediate.
        if (Application.isPlaying)
        {
            Destroy(_currentTexture);
        }
        else
        {
            DestroyImmediate(_currentTexture);
        }

        _currentTexture = null;
    }

    private void OnDestroy()
    {
        CleanupTexture();
    }
}
