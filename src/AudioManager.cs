using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

public enum CrowdNoiseType
{
    None,
    Normal
}

/// <summary>
/// One instance kept across scenes. Sound effects play at the SFX volume and music at the music
/// volume, both kept in PlayerPrefs; a volume of zero keeps that part silent.
/// </summary>
public class AudioManager : MonoBehaviour
{
    private const string SfxVolumeKey = "Audio.SfxVolume";
    private const string MusicVolumeKey = "Audio.MusicVolume";

    public static AudioManager instance;

    public AudioSource sfxSource;
    public AudioSource musicSource;
    public AudioSource crowdSource;

    public AudioClip wallHitClip;
    public AudioClip ballHitClip;
    public AudioClip puckHitClip;
    public AudioClip refereeWhistleClip;
    public AudioClip goalHornClip;
    public AudioClip goalCheerClip;
    public AudioClip timerBeepClip;
    public AudioClip coinsClip;
    public AudioClip musicClip;
    public AudioClip crowdNormalClip;
    public AudioClip crowdNearGoalClip;
    public float goalCheerDelay = 0.5f;

    private CrowdNoiseType crowdNoiseType = CrowdNoiseType.None;
    private bool isBallNearGoal;

    private float SfxVolume => PlayerPrefs.GetFloat(SfxVolumeKey, 1f);
    private float MusicVolume => PlayerPrefs.GetFloat(MusicVolumeKey, 1f);

    private void Awake()
    {
        if (instance != null && instance != this)
        {
            Destroy(gameObject);
            return;
        }

        instance = this;
        DontDestroyOnLoad(gameObject);
        SceneManager.sceneLoaded += OnSceneLoaded;
        UpdateMusic();
    }

    private void OnDestroy()
    {
        if (instance != this)
            return;
        instance = null;
        SceneManager.sceneLoaded -= OnSceneLoaded;
    }

    /// <summary>The crowd is heard only in a match, from its start until the next scene load.</summary>
    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        SetCrowdNoiseType(CrowdNoiseType.None);
    }

    public bool IsSFXOn()
    {
        return SfxVolume > 0f;
    }

    public bool IsMusicOn()
    {
        return MusicVolume > 0f;
    }

    public void SetSfxVolume(float volume)
    {
        PlayerPrefs.SetFloat(SfxVolumeKey, volume);
        PlayerPrefs.Save();
        UpdateCrowd();
    }

    public void SetMusicVolume(float volume)
    {
        PlayerPrefs.SetFloat(MusicVolumeKey, volume);
        PlayerPrefs.Save();
        UpdateMusic();
    }

    public void PlayWallHit(float volume)
    {
        PlaySfx(wallHitClip, volume);
    }

    public void PlayBallHit(float volume)
    {
        PlaySfx(ballHitClip, volume);
    }

    public void PlayPuckHit(float volume)
    {
        PlaySfx(puckHitClip, volume);
    }

    public void PlayRefereeWhistle()
    {
        PlaySfx(refereeWhistleClip, 1f);
    }

    public void PlayTimerBeep()
    {
        PlaySfx(timerBeepClip, 1f);
    }

    public void PlayCoinsSfx()
    {
        PlaySfx(coinsClip, 1f);
    }

    /// <summary>The goal horn, then the crowd's cheer a moment later.</summary>
    public void PlayGoalScoredSfxSequence()
    {
        StartCoroutine(CoGoalScoredSequence());
    }

    private IEnumerator CoGoalScoredSequence()
    {
        PlaySfx(goalHornClip, 1f);
        yield return new WaitForSeconds(goalCheerDelay);
        PlaySfx(goalCheerClip, 1f);
    }

    public void SetCrowdNoiseType(CrowdNoiseType type)
    {
        crowdNoiseType = type;
        UpdateCrowd();
    }

    public void SetIsBallNearGoal(bool nearGoal)
    {
        if (isBallNearGoal == nearGoal)
            return;
        isBallNearGoal = nearGoal;
        UpdateCrowd();
    }

    private void PlaySfx(AudioClip clip, float volume)
    {
        float sfxVolume = SfxVolume;
        if (sfxVolume <= 0f)
            return;
        sfxSource.PlayOneShot(clip, volume * sfxVolume);
    }

    private void UpdateMusic()
    {
        PlayLoop(musicSource, MusicVolume > 0f ? musicClip : null, MusicVolume);
    }

    /// <summary>The crowd is part of the sound effects; it roars while the ball is near a goal.</summary>
    private void UpdateCrowd()
    {
        bool on = crowdNoiseType != CrowdNoiseType.None && SfxVolume > 0f;
        PlayLoop(crowdSource, on ? (isBallNearGoal ? crowdNearGoalClip : crowdNormalClip) : null, SfxVolume);
    }

    /// <summary>Loops the clip on the source at that volume, or stops the source for no clip.</summary>
    private static void PlayLoop(AudioSource source, AudioClip clip, float volume)
    {
        if (clip == null)
        {
            source.Stop();
            return;
        }

        source.volume = volume;
        if (source.clip == clip && source.isPlaying)
            return;
        source.clip = clip;
        source.loop = true;
        source.Play();
    }
}
