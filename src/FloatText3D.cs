/*
 * Drives a single floating text popup. Play places it under a parent with a random offset, tilt
 * and scale, resets its alpha to opaque and starts a coroutine that moves it along two curves
 * while fading it out. When the duration runs out, OnComplete passes the instance to its
 * subscribers, so the same object can be played again.
 */
using System.Collections;
using UnityEngine;
using TMPro;
using System;

/// <summary>
/// 飘字动画的组件。由 FloatTextManager 负责生成和对象池管理，
/// 本类仅负责摆放 + 播放动画 + 动画结束后回调。
/// </summary>
public class FloatText3D : MonoBehaviour
{
    [SerializeField] private float _duration = 1.5f;
    [SerializeField] private AnimationCurve _moveX = new AnimationCurve(
        new Keyframe(0f, 0f),
        new Keyframe(1f, 0f)
    );
    [SerializeField] private AnimationCurve _moveY = new AnimationCurve(
        new Keyframe(0f, 0f),
        new Keyframe(1f, 1f)
    );

    [Header("随机扰动")]
    [Tooltip("X 轴随机偏移范围")]
    [SerializeField] private float _randomOffsetX = 0.3f;
    [Tooltip("Y 轴随机偏移范围")]
    [SerializeField] private float _randomOffsetY = 0.2f;
    [Tooltip("Z 轴随机旋转范围（度）")]
    [SerializeField] private float _randomRotationZ = 15f;
    [Tooltip("随机缩放范围 (min, max)")]
    [SerializeField] private Vector2 _randomScaleRange = new Vector2(0.8f, 1.2f);

    private TextMeshPro _tmp;
    /// <summary>
    /// Kept so that a second Play call stops the running animation before starting a new one,
    /// rather than two coroutines both writing position and colour.
    /// </summary>
    private Coroutine _coroutine;

    // 缓存起始世界坐标，动画以此为基准偏移
    private Vector3 _originPos;

    /// <summary>动画播放结束后触发，参数 = 自身引用，便于管理器回收。</summary>
    public event Action<FloatText3D> OnComplete;

    private void Awake()
    {
        _tmp = GetComponent<TextMeshPro>();
    }

    /// <summary>
    /// 由 FloatTextManager 调用。随机摆放 → 重置透明度 → 播放动画 → 结束后触发回收回调。
    /// </summary>
    public void Play(Vector3 worldPos, Transform parent)
    {
        // ---------- 随机扰动 ----------
        Vector3 offset = new Vector3(
            UnityEngine.Random.Range(-_randomOffsetX, _randomOffsetX),
            UnityEngine.Random.Range(-_randomOffsetY, _randomOffsetY),
            0f
        );
        // The parent is set without keeping world position, and the world position is then
        // assigned directly, so the text lands on the requested point whatever the parent's
        // transform is.
        transform.SetParent(parent, false);
        transform.position = worldPos + offset;
        _originPos = worldPos + offset;

        // 随机旋转（绕 Z 轴）
        transform.rotation = Quaternion.Euler(0f, 0f, UnityEngine.Random.Range(-_randomRotationZ, _randomRotationZ));

        // 随机缩放
        float scaleFactor = UnityEngine.Random.Range(_randomScaleRange.x, _randomScaleRange.y);
        transform.localScale = new Vector3(scaleFactor, scaleFactor, scaleFactor);

        // ---------- 初始化文本 ----------
        if (_tmp != null)
        {
            // Alpha goes back to 1 because a finished run leaves the text fully transparent; the
            // RGB already set on the text is kept.
            _tmp.color = new Color(_tmp.color.r, _tmp.color.g, _tmp.color.b, 1f);
            _tmp.ForceMeshUpdate();
        }



        if (_coroutine != null) StopCoroutine(_coroutine);
        _coroutine = StartCoroutine(FloatUpRoutine());
    }

    private IEnumerator FloatUpRoutine()
    {
        float elapsed = 0f;
        // Read after Play has reset alpha, so only its RGB is reused and alpha is driven by t
        // below.
        Color baseColor = _tmp != null ? _tmp.color : Color.white;

        while (elapsed < _duration)
        {
            elapsed += Time.deltaTime;
            // Clamped because the last frame can push elapsed past _duration; with duration 1.5
            // and elapsed 1.52 the curves are still evaluated at t = 1 and alpha ends at exactly
            // 0.
            float t = Mathf.Clamp01(elapsed / _duration);

            Vector3 worldOffset = new Vector3(_moveX.Evaluate(t), _moveY.Evaluate(t), 0f);
            // Curve values are world-unit offsets from the cached origin, so the default curves
            // raise the text by one unit with no sideways drift.
            transform.position = _originPos + worldOffset;

            if (_tmp != null)
            {
                _tmp.color = new Color(baseColor.r, baseColor.g, baseColor.b, 1f - t);
            }

            yield return null;
        }

        // Cleared before the callback runs, so a handler that calls Play again finds no coroutine
        // to stop.
        _coroutine = null;

        // 通知管理器回收
        OnComplete?.Invoke(this);
    }
}
