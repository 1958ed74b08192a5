/*
 * Scales a sprite uniformly so its whole bounds fit inside the main camera's orthographic view.
 * Start fits once, and LateUpdate refits whenever the screen size or orthographic size differs
 * from the cached values.
 */
using UnityEngine;


/// <summary>
/// 一键让物体按比例缩放，完整显示在屏幕内
/// </summary>
[RequireComponent(typeof(SpriteRenderer))]
public class FitToScreen : MonoBehaviour
{
    SpriteRenderer sr;          // 留给精灵物体用
    Camera cam;
    
    Vector2 lastScreenSize;
    float lastOrthographicSize;

    void Start()
    {
        sr  = GetComponent<SpriteRenderer>();
        cam = Camera.main;
        ApplyFit();
    }

    /* ---------- 每帧检测屏幕 & 相机 ---------- */
    void LateUpdate()
    {
        Vector2 size     = new(Screen.width, Screen.height);
        float   ortho    = cam.orthographicSize;

        // The cached values start at zero, so the first LateUpdate always refits once more and
        // fills the cache.
        if (size != lastScreenSize || ortho != lastOrthographicSize)
        {
            ApplyFit();
            lastScreenSize        = size;
            lastOrthographicSize  = ortho;
        }
    }

    /* ---------- 计算正确的 localScale ---------- */
    void ApplyFit()
    {
        /* 1. 取得精灵的原始尺寸（单位=世界单位） */
        if (sr == null || sr.sprite == null) return;

        Sprite spr = sr.sprite;
        // sprite.bounds is measured in the sprite's own units before scaling, so dividing the view
        // by it gives the needed scale; a 4 x 2 sprite in a 10 x 5.6 view gets min(2.5, 2.8) =
        // 2.5, which fits the width exactly.
        float w = spr.bounds.size.x;
        float h = spr.bounds.size.y;
        if (w <= 0f || h <= 0f) return;

        /* ---------- 2. 相机可见范围 ---------- */
        float worldH = 2f * cam.orthographicSize;
        float worldW = worldH * cam.aspect;

        /* ---------- 3. 取较小的缩放，保证完整显示 ---------- */
        float scale = Mathf.Min(worldW / w, worldH / h);

        /* ---------- 4. 应用 ---------- */
        transform.localScale = new Vector3(scale, scale, 1f);
    }
}
