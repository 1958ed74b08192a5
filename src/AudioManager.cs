/*
 * Plays background music and sound effects for the game, driven by messages from MessageManager.
 * OnAwake creates four AudioSources on this object. Start registers as a listener, fills any empty
 * Inspector music slots and the sound-effect table from Resources, then picks music from the
 * active scene or GameManager's round. Every music change goes through CrossFadeToBGM, which skips
 * a repeated key and runs one fade coroutine at a time between two alternating sources. Sound
 * effects pick a random variant, and types whose names end in _LP go to a separate looping source.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 音频管理器：统一管理背景音乐、音效、跨淡入淡出
/// </summary>
public class AudioManager : SingletonMono<AudioManager>, IMessageUnit
{
    [Header("背景音乐")]
    [SerializeField] private AudioClip _mainMenuBGM;
    [SerializeField] private AudioClip _level01BGM;
    [SerializeField] private AudioClip _level02BGM;
    [SerializeField] private AudioClip _gameWinBGM;
    [SerializeField] private AudioClip _gameOverBGM;

    [Header("设置")]
    [SerializeField] private float _bgmVolume = 1f;
    [SerializeField] private float _sfxVolume = 1f;
    [SerializeField] private float _crossFadeDuration = 1.5f;

    // BGM 双源跨淡入淡出
    private AudioSource _bgmSourceA;
    private AudioSource _bgmSourceB;
    private AudioSource _sfxSource;
    private AudioSource _loopingSfxSource;
    private AudioSource _currentBgmSource;
    private Coroutine _fadeRoutine;

    // 音效映射表
    private Dictionary<SfxType, AudioClip[]> _sfxMap;
    /// <summary>
    /// Holds the types whose enum name ends in _LP; these play on the looping source instead of as
    /// one-shots.
    /// </summary>
    private HashSet<SfxType> _loopingTypes;

    // BGM 状态跟踪
    private string _currentBGMKey;
    /// <summary>
    /// Set once an ending message arrives, after which round changes no longer switch music;
    /// nothing in this class clears it.
    /// </summary>
    private bool _isEndingBGM;

    // ======================================================================
    // 初始化
    // ======================================================================

    protected override void OnAwake()
    {
        // The two music sources take turns as fade-out and fade-in, one source plays one-shots,
        // and one holds the current looping effect.
        _bgmSourceA = gameObject.AddComponent<AudioSource>();
        _bgmSourceB = gameObject.AddComponent<AudioSource>();
        _sfxSource = gameObject.AddComponent<AudioSource>();
        _loopingSfxSource = gameObject.AddComponent<AudioSource>();

        _bgmSourceA.loop = true;
        _bgmSourceB.loop = true;
        _loopingSfxSource.loop = true;

        // Source A counts as the playing one, so the first fade brings music in on source B.
        _currentBgmSource = _bgmSourceA;
        _sfxMap = new Dictionary<SfxType, AudioClip[]>();
        _loopingTypes = new HashSet<SfxType>();
    }

    private void Start()
    {
        MessageManager.Instance().AddListener(this);
        // Clips must be loaded before music is chosen, because CrossFadeToBGM returns early on a
        // null clip.
        LoadAllFromResources();
        PlayBGMForCurrentStage();
    }

    protected override void OnDestroyOverride()
    {
        MessageManager.Instance().RemoveListener(this);
    }

    /// <summary>
    /// 从 Resources 按约定路径加载所有音频
    ///遍历 SfxType 每个枚举值，Resources.Load("Audio/SFX/{TypeName}") 获取（多个sfx）
    /// </summary>
    private void LoadAllFromResources()
    {
        // 如果 Inspector 中已配置，直接使用
        // BGM — 保留 Inspector 配置优先，未配置则从 Resources 加载
        if (_mainMenuBGM == null)
            _mainMenuBGM = Resources.Load<AudioClip>("Audio/BGM/MainMenu_LP");
        if (_level01BGM == null)
            _level01BGM = Resources.Load<AudioClip>("Audio/BGM/Level01_LP");
        if (_level02BGM == null)
            _level02BGM = Resources.Load<AudioClip>("Audio/BGM/Level02_LP");
        if (_gameWinBGM == null)
            _gameWinBGM = Resources.Load<AudioClip>("Audio/BGM/GameWin");
        if (_gameOverBGM == null)
            _gameOverBGM = Resources.Load<AudioClip>("Audio/BGM/GameOver");

        // SFX — 遍历枚举自动加载
        foreach (SfxType type in System.Enum.GetValues(typeof(SfxType)))
        {
            // Types already in the map are skipped, so a repeated load keeps their existing clips.
            if (type == SfxType.None || _sfxMap.ContainsKey(type)) continue;

            string enumName = type.ToString();
            string basePath = "Audio/SFX/";
            if (enumName.EndsWith("_LP"))
                _loopingTypes.Add(type);
            List<AudioClip> variants = new List<AudioClip>();
            // Numbered variants are tried from _0 upward and stop at the first missing index; with
            // Name_0 and Name_1 present and Name_2 missing the type gets two variants, and a gap
            // at Name_1 hides any later ones.
            for (int i = 0; ; i++)
            {
                string variantPath = $"{basePath}{enumName}_{i}";
                AudioClip clip = Resources.Load<AudioClip>(variantPath);
                if (clip == null) break;
                variants.Add(clip);
            }

            if (variants.Count > 0)
            {
                _sfxMap[type] = variants.ToArray();
            }
            else
            {
                // 否则尝试单文件
                AudioClip single = Resources.Load<AudioClip>(basePath + enumName);
                if (single != null)
                    _sfxMap[type] = new AudioClip[] { single };
            }
        }
    }

    // ======================================================================
    // BGM 管理
    // ======================================================================

    private void PlayBGMForCurrentStage()
    {
        UnityEngine.SceneManagement.Scene activeScene = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
        // The start scene uses the menu music regardless of any round state.
        if (activeScene.name == "StartScene")
        {
            CrossFadeToBGM(_mainMenuBGM, loop: true, key: "MainMenu");
            return;
        }

        GameManager gm = SingletonMono<GameManager>.Instance;
        if (gm == null) return;

        // Round types not listed here leave the current music unchanged.
        switch (gm.CurrentRoundType)
        {
            case RoundType.CollectJewelry:
            case RoundType.BuyStones:
                CrossFadeToBGM(_level01BGM, loop: true, key: "Level01");
                break;
            case RoundType.ProcessStones:
                CrossFadeToBGM(_level02BGM, loop: true, key: "Level02");
                break;
        }
    }

    private void CrossFadeToBGM(AudioClip clip, bool loop, string key)
    {
        // The key is recorded only after the null check, so a missing clip does not block a later
        // request with the same key.
        if (clip == null || _currentBGMKey == key) return;

        _currentBGMKey = key;

        // Stopping a running fade leaves _currentBgmSource unchanged, so the next fade treats the
        // old source as outgoing and reloads the source that was fading in with the new clip,
        // starting from volume zero.
        if (_fadeRoutine != null)
            StopCoroutine(_fadeRoutine);

        _fadeRoutine = StartCoroutine(CrossFadeCoroutine(clip, loop));
    }

    private System.Collections.IEnumerator CrossFadeCoroutine(AudioClip clip, bool loop)
    {
        AudioSource from = _currentBgmSource;
        AudioSource to = (_currentBgmSource == _bgmSourceA) ? _bgmSourceB : _bgmSourceA;

        to.clip = clip;
        to.loop = loop;
        to.volume = 0f;
        to.Play();

        float elapsed = 0f;
        // Volumes move linearly with t = elapsed / duration; with duration 1.5 and music volume 1,
        // both sources sit at 0.5 after 0.75 seconds. The last frame can push t past 1, and
        // Clamp01 holds the outgoing volume at zero. A duration of zero or less skips the loop and
        // switches at once.
        while (elapsed < _crossFadeDuration)
        {
            elapsed += Time.deltaTime;
            float t = elapsed / _crossFadeDuration;
            from.volume = Mathf.Clamp01(_bgmVolume * (1f - t));
            to.volume = Mathf.Clamp01(_bgmVolume * t);
            yield return null;
        }

        // The outgoing source is stopped, and the incoming one becomes current for the next
        // switch.
        from.Stop();
        from.volume = 0f;
        to.volume = Mathf.Clamp01(_bgmVolume);
        _currentBgmSource = to;
    }

    // ======================================================================
    // SFX 管理
    // ======================================================================

    public void PlaySfx(SfxType type)
    {
        if (_sfxMap == null) return;
        if (!_sfxMap.TryGetValue(type, out AudioClip[] clips) || clips == null || clips.Length == 0)
            return;

        // The int overload of Random.Range excludes the upper bound, so the index stays inside the
        // array.
        AudioClip clip = clips[Random.Range(0, clips.Length)];
        if (clip == null) return;

        // _LP 后缀的音效走循环 AudioSource（通过 StopLoopingSfx 停止）
        if (_loopingTypes != null && _loopingTypes.Contains(type))
        {
            // 如果已经在循环播放同一个 clip，避免重复触发
            if (_loopingSfxSource.isPlaying && _loopingSfxSource.clip == clip)
                return;
            // Only one looping effect plays at a time; a different type, or a different variant
            // picked at random, replaces the current clip and restarts playback.
            _loopingSfxSource.volume = Mathf.Clamp01(_sfxVolume);
            _loopingSfxSource.clip = clip;
            _loopingSfxSource.Play();
            return;
        }

        // 普通音效
        if (_sfxSource != null)
        {
            // All one-shots share this source and can overlap one another.
            _sfxSource.volume = Mathf.Clamp01(_sfxVolume);
            _sfxSource.PlayOneShot(clip);
        }
    }

    /// <summary>
    /// 外部调用此方法停止循环音效
    /// </summary>
    public void StopLoopingSfx()
    {
        // Stops whatever looping effect is playing, whichever type started it.
        if (_loopingSfxSource != null && _loopingSfxSource.isPlaying)
            _loopingSfxSource.Stop();
    }

    // ======================================================================
    // 消息处理
    // ======================================================================

    public bool HandleMessage(IMessage message)
    {
        // Returns true for the three message types handled here and false for any other.
        if (message is PlaySfxMessage sfxMsg)
        {
            PlaySfx(sfxMsg.Type);
            return true;
        }

        if (message is RoundChangedMessage roundMsg)
        {
            // The message is still reported as handled while the ending music is locked in.
            if (_isEndingBGM) return true;

            switch (roundMsg.roundType)
            {
                case RoundType.CollectJewelry:
                case RoundType.BuyStones:
                    CrossFadeToBGM(_level01BGM, loop: true, key: "Level01");
                    break;
                case RoundType.ProcessStones:
                    CrossFadeToBGM(_level02BGM, loop: true, key: "Level02");
                    break;
            }
            return true;
        }

        if (message is GameEndingMessage endMsg)
        {
            // The flag is set before the fade so later round messages cannot replace the ending
            // music; with loop false the ending clip plays once.
            _isEndingBGM = true;
            AudioClip endingBGM = endMsg.isGoodEnding ? _gameWinBGM : _gameOverBGM;
            CrossFadeToBGM(endingBGM, loop: false, key: endMsg.isGoodEnding ? "GameWin" : "GameOver");
            return true;
        }

        return false;
    }
}
