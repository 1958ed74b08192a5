/*
 * Start screen: on click, plays the start sound and loads SampleScene.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public class StartSceneController : MonoBehaviour
{
    private void Start()
    {
        // Reading Instance creates the audio singleton early.
        _ = SingletonMono<AudioManager>.Instance;
    }

    public void OnStartClicked()
    {
        MessageManager.Instance().Dispatch(PlaySfxMessage.Obtain(SfxType.StartGame));
        SceneManager.LoadScene("SampleScene");
    }
}
