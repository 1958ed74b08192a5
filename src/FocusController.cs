/*
 * Lets the player zoom the main camera onto a stone with a right click and leave with Escape. On
 * entry it saves the camera's position and size, centres the camera on the stone, shrinks the view
 * by the configured scale and enables scratching on the stone's shell. On exit it restores the
 * saved camera state. The focused stone, its scratch component and the saved camera state are
 * fields shared by every method. Each change of focus is broadcast through MessageManager, and
 * other code can suspend and resume scratching without leaving focus.
 */
using UnityEngine;

/// <summary>
/// 聚焦控制器：右键点击原石进入聚焦（相机拉近、开启刮擦），Esc 退出聚焦
/// </summary>
public class FocusController : MonoBehaviour
{
    private JadeiteRough _focusedJade;
    private ShellScratchReveal _focusedScratch;

    // 进入聚焦前的相机状态，退出时恢复
    private Vector3 _savedCameraPosition;
    private float _savedOrthographicSize;

    void Update()
    {
        // While no stone is focused only the right click is checked; while one is, only Escape is
        // checked.
        if (_focusedJade == null)
        {
            if (Input.GetMouseButtonDown(1))
                TryEnterFocus();
        }
        else if (Input.GetKeyDown(KeyCode.Escape))
        {
            ExitFocus();
        }
    }

    private void TryEnterFocus()
    {
        Camera cam = Camera.main;
        if (cam == null)
            return;

        // z is set to 0 so the point lies on the stones' plane for the 2D overlap test.
        Vector3 m = cam.ScreenToWorldPoint(Input.mousePosition);
        m.z = 0f;

        foreach (Collider2D col in Physics2D.OverlapPointAll(m))
        {
            if (col == null) continue;

            // The first collider whose parent chain holds a JadeiteRough wins, so clicking a
            // stone's child collider also focuses that stone.
            JadeiteRough jade = col.GetComponentInParent<JadeiteRough>();
            if (jade != null)
            {
                EnterFocus(jade, cam);
                return;
            }
        }
    }

    private void EnterFocus(JadeiteRough jade, Camera cam)
    {
        _focusedJade = jade;
        _focusedScratch = jade.GetComponentInChildren<ShellScratchReveal>();

        // Zoom in on the stone, keeping the camera's depth
        _savedCameraPosition = cam.transform.position;
        _savedOrthographicSize = cam.orthographicSize;
        Vector3 target = jade.transform.position;
        cam.transform.position = new Vector3(target.x, target.y, _savedCameraPosition.z);
        // Dividing the size by the zoom scale narrows the view; a size of 5 with a scale of 2
        // becomes 2.5, which halves the visible height.
        cam.orthographicSize = _savedOrthographicSize / SingletonMono<ConfigManager>.Instance.FocusZoomScale;

        if (_focusedScratch != null)
            _focusedScratch.SetScratchingEnabled(true);

        MessageManager.Instance().Dispatch(FocusStateChangedMessage.Obtain(true, jade));
    }

    /// <summary>
    /// 退出聚焦：关闭刮擦、重置笔刷、恢复相机
    /// </summary>
    public void ExitFocus()
    {
        if (_focusedJade == null)
            return;

        // The stone is kept in a local because the fields are cleared before the message goes out.
        JadeiteRough jade = _focusedJade;
        SuspendScratching();
        if (_focusedScratch != null)
            _focusedScratch.ResetBrushSize();

        Camera cam = Camera.main;
        if (cam != null)
        {
            cam.transform.position = _savedCameraPosition;
            cam.orthographicSize = _savedOrthographicSize;
        }

        // The fields are cleared before dispatching, so an ExitFocus called from a listener
        // returns early.
        _focusedJade = null;
        _focusedScratch = null;
        MessageManager.Instance().Dispatch(FocusStateChangedMessage.Obtain(false, jade));
    }

    /// <summary>
    /// 暂停刮擦（如弹出叫价时）
    /// </summary>
    public void SuspendScratching()
    {
        if (_focusedScratch == null)
            return;

        _focusedScratch.SetScratchingEnabled(false);
        _focusedScratch.ResetScratchingState();
        // The looping scratch sound stops only on mouse up while scratching is on
        SingletonMono<AudioManager>.Instance.StopLoopingSfx();
    }

    /// <summary>
    /// 恢复刮擦
    /// </summary>
    public void ResumeScratching()
    {
        if (_focusedScratch != null)
            _focusedScratch.SetScratchingEnabled(true);
    }
}
