using UnityEngine;

/// <summary>
/// The monster's voice: each vocalization plays three granular layers (AudioGrainPlayers on the
/// head) built from the monster's saved vocalization data over AudioManager's monster sounds.
/// </summary>
public class MonsterVoice : MonoBehaviour
{
    /// <summary>Also the index into the saved vocalizations.</summary>
    public enum VocalizationType { Idle, Hurt, Action }

    MonsterData.SavedVocalization[] vocalizations;
    int[] sourceIndexes;
    AudioGrainPlayer[] layers;
    float busyUntil;

    /// <summary>sourceIndexes picks the monster sound for each layer.</summary>
    public void LoadVoiceData(MonsterData.SavedVocalization[] newVocalizations, int[] newSourceIndexes)
    {
        vocalizations = newVocalizations;
        sourceIndexes = newSourceIndexes;
    }

    /// <summary>Without force, nothing plays while the previous vocalization is still sounding.</summary>
    public void PlayVocalization(VocalizationType type, bool force)
    {
        if (vocalizations == null || (!force && Time.time < busyUntil))
        {
            return;
        }
        MonsterData.SavedVocalization v = vocalizations[(int)type];
        AudioGrainPlayer[] players = Layers();
        for (int j = 0; j < players.Length; j++)
        {
            AudioGrainPlayer grain = players[j];
            grain.grainSource = AudioManager.Instance.monsterSounds[sourceIndexes[j]];
            grain.startPos = v.scrubPosition[j];
            grain.duration = v.duration;
            grain.driftRange = v.driftRange[j];
            // Saved rates (10..49) are in hundredths of normal speed, grain sizes (60..239) in ms.
            grain.speed = v.rate[j] / 100f;
            grain.grainSize = v.grainSize[j] / 1000f;
            grain.volumeCurve = ToCurve(v.ampEnvelopes[j]);
            grain.pitchCurve = ToCurve(v.pitchEnvelopes[j]);
            grain.Play();
        }
        busyUntil = Time.time + v.duration;
    }

    /// <summary>The three layer players under the head ("Voice0".."Voice2"), made on first use.</summary>
    AudioGrainPlayer[] Layers()
    {
        if (layers == null)
        {
            layers = new AudioGrainPlayer[3];
            Transform head = transform.Find("Head");
            for (int j = 0; j < layers.Length; j++)
            {
                Transform voice = head.Find("Voice" + j);
                if (voice == null)
                {
                    voice = new GameObject("Voice" + j).transform;
                    voice.parent = head;
                    voice.localPosition = Vector3.zero;
                    voice.gameObject.AddComponent<AudioGrainPlayer>();
                }
                layers[j] = voice.GetComponent<AudioGrainPlayer>();
            }
        }
        return layers;
    }

    static AnimationCurve ToCurve(MonsterData.SavedAnimationCurve saved)
    {
        AnimationCurve curve = new AnimationCurve();
        foreach (MonsterData.SavedAnimationKeyframe key in saved.keys)
        {
            curve.AddKey(key.time, key.value);
        }
        return curve;
    }
}
