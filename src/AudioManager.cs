// --- ファイルパス: Assets/Scripts/Audio/AudioManager.cs ---
using UnityEngine;

/// <summary>
/// BGM・効果音の再生と音量
/// </summary>
public class AudioManager : MonoBehaviour
{
    /// <summary>
    /// Set in Awake, so if more than one AudioManager wakes, the last one is kept. StoneManager and
    /// the host's Show reach the sources through it.
    /// </summary>
    public static AudioManager Instance { get; private set; }

    [Header("オーディオソース")]
    public AudioSource bgmSource;
    public AudioSource seSource;

    [Header("BGM")]
    public AudioClip gameBGM;
    public AudioClip victoryBGM;

    [Header("音量")]
    [Range(0f, 1f)] public float bgmVolume = 0.5f;
    [Range(0f, 1f)] public float seVolume = 0.5f;

    private void Awake()
    {
        Instance = this;
    }

    private void Start()
    {
        // Start pushes the stored volumes onto the sources, which may have been assigned after the
        // fields were set.
        SetBGMVolume(bgmVolume);
        SetSEVolume(seVolume);
    }

    public void SetBGMVolume(float volume)
    {
        bgmVolume = volume;
        // The volume is stored even without a source, so Show still reports the chosen value.
        if (bgmSource != null) bgmSource.volume = volume;
    }

    public void SetSEVolume(float volume)
    {
        seVolume = volume;
        if (seSource != null) seSource.volume = volume;
    }

    public void PlayBGM(AudioClip clip, bool loop)
    {
        if (bgmSource == null) return;
        bgmSource.clip = clip;
        bgmSource.loop = loop;
        // Replacing the clip and calling Play restarts the music from the beginning.
        bgmSource.Play();
    }
}
