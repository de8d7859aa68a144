using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Plays positional sounds by type, UI sounds and one-off clips through a small pool of
/// AudioSources kept under this object. Callers may reparent or stop a returned source; it is
/// taken back into the pool once it has finished.
/// </summary>
public class AudioManager : MonoBehaviour
{
    public static AudioManager Instance;

    public enum SoundType
    {
        None, Explosion, AcidDissolve, Piercing, CarCrash, RubbleDissolve, Screams, AcidSpit, AtomicBreath,
        ElectricShock, ExplodingPoop, EyeLaser, Firebreath, FootstepCrunches, KickPunch, RapidGrowth,
        Shockwave, SpecialAbility
    }

    public enum UISoundType
    {
        Submit, Cancel, Select, Error, Success
    }

    /// <summary>One clip per SoundType, indexed by the enum value.</summary>
    public AudioClip[] sounds;
    /// <summary>One clip per UISoundType, indexed by the enum value.</summary>
    public AudioClip[] uiSounds;
    public AudioClip[] footstomps;
    public AudioClip levelupClip;
    public AudioClip[] monsterSounds;
    public int poolSize = 16;

    // Ordered by last use: the first entry is the one started longest ago.
    private List<AudioSource> pool = new List<AudioSource>();

    void Awake()
    {
        Instance = this;
    }

    public AudioSource PlaySound(SoundType type)
    {
        return PlaySound(type, transform.position, 1f);
    }

    public AudioSource PlaySound(SoundType type, Vector3 position, float volume = 1f)
    {
        AudioSource source = GetSource();
        source.transform.position = position;
        source.spatialBlend = 1f;
        return Play(source, sounds[(int)type], volume, 1f);
    }

    public void PlayUISound(UISoundType type)
    {
        PlayOneoffSound(uiSounds[(int)type], 1f, 1f);
    }

    /// <summary>Plays a clip without position (2D) at the given volume and pitch.</summary>
    public void PlayOneoffSound(AudioClip clip, float volume, float pitch)
    {
        AudioSource source = GetSource();
        source.spatialBlend = 0f;
        Play(source, clip, volume, pitch);
    }

    private AudioSource Play(AudioSource source, AudioClip clip, float volume, float pitch)
    {
        source.clip = clip;
        source.volume = volume;
        source.pitch = pitch;
        source.loop = false;
        source.Play();
        pool.Remove(source);
        pool.Add(source);
        return source;
    }

    /// <summary>
    /// An idle source brought back under this object, a new one while the pool is not full, else
    /// the oldest one. Sources destroyed along with an object they were parented to are dropped.
    /// </summary>
    private AudioSource GetSource()
    {
        pool.RemoveAll(s => s == null);
        AudioSource source = pool.Find(s => !s.isPlaying);
        if (source == null)
        {
            if (pool.Count < poolSize)
            {
                source = new GameObject("Sound").AddComponent<AudioSource>();
            }
            else
            {
                source = pool[0];
                source.Stop();
            }
        }
        source.transform.parent = transform;
        return source;
    }
}
