using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Persistent music player: either one looping mission track or a set of layers played together
/// (the menu layers, or the failure layers after a lost mission).
/// </summary>
public class MusicManager : MonoBehaviour
{
    public static MusicManager Instance;

    public AudioClip[] missionClips;
    public AudioClip[] musicLayers;
    public AudioClip[] failureLayers;

    private AudioSource missionSource;
    private List<AudioSource> layerSources = new List<AudioSource>();

    void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
        }
        else
        {
            Destroy(gameObject);
            return;
        }
        missionSource = gameObject.AddComponent<AudioSource>();
        missionSource.loop = true;
    }

    public AudioClip NewRandomClip()
    {
        return missionClips[Random.Range(0, missionClips.Length)];
    }

    /// <summary>Stops the layers and loops the clip; null leaves the music silent.</summary>
    public void NewMissionMusic(AudioClip clip)
    {
        StopLayers();
        missionSource.Stop();
        missionSource.clip = clip;
        if (clip != null)
        {
            missionSource.Play();
        }
    }

    /// <summary>Stops the mission track and starts the layer set: the failure set (played once) or the looping menu set.</summary>
    public void NewMusicLayers(bool failure)
    {
        missionSource.Stop();
        StopLayers();
        AudioClip[] clips = failure ? failureLayers : musicLayers;
        for (int i = 0; i < clips.Length; i++)
        {
            if (layerSources.Count <= i)
            {
                layerSources.Add(gameObject.AddComponent<AudioSource>());
            }
            layerSources[i].clip = clips[i];
            layerSources[i].loop = !failure;
            layerSources[i].Play();
        }
    }

    private void StopLayers()
    {
        for (int i = 0; i < layerSources.Count; i++)
        {
            layerSources[i].Stop();
        }
    }
}
