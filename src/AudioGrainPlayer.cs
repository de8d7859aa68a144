/*
 * Plays a clip as granular sound. An envelope coroutine shapes volume and pitch across duration
 * while a second coroutine moves the looping AudioSource's playhead to a drifted position for each
 * grain. Play restarts both coroutines, and multigrain adds four cloned voices that are destroyed
 * after duration.
 */
using System.Collections;
using UnityEngine;

public class AudioGrainPlayer : MonoBehaviour
{
	public AudioClip grainSource;

	public bool randomizeStartPos;

	[Tooltip("Start the clip at this normalized position (between 0 and 1)"), Range(0f, 0.999f)]
	public float startPos;

	[Tooltip("Duration of sound playback in seconds")]
	public float duration;

	[Tooltip("How much does each grain shift from the normal playhead position (in seconds)")]
	public float driftRange = 0.1f;

	[Tooltip("The rate at which the playhead will progress through the clip")]
	public float speed = 1f;

	[Tooltip("What is the duration of each grain - in seconds")]
	public float grainSize = 0.02f;

	public AnimationCurve volumeCurve;

	public AnimationCurve pitchCurve;

	public bool softgrains = true;

	public bool multigrain;

	private AudioSource audioPlayer;

	private Coroutine activeEnvelope;

	private Coroutine activeGranularization;

	private float targetVolume;

	private float playheadPos;

	private GameObject[] extraVoices = new GameObject[0];

	private void OnEnable()
	{
		audioPlayer = GetComponent<AudioSource>();

		if (audioPlayer == null)
			audioPlayer = gameObject.AddComponent<AudioSource>();

		audioPlayer.loop = true;
	}

	private void Update()
	{
		if (multigrain || !audioPlayer.isPlaying)
		{
			if (Input.GetKeyDown(KeyCode.Space))
				Play();
		}
	}

	public void Play()
	{
		if (multigrain)
		{
			extraVoices = new GameObject[4];

			for (int i = 0; i < extraVoices.Length; i++)
			{
				extraVoices[i] = Instantiate(gameObject);
				AudioGrainPlayer extraVoice = extraVoices[i].GetComponent<AudioGrainPlayer>();
				// Each clone's grain grows by up to 0.1 s, so the voices fall out of step.
				extraVoice.grainSize += Random.value / 10f;
				// Clones copy this component with multigrain on, so it is turned off to stop them
				// spawning clones of their own.
				extraVoice.multigrain = false;
				extraVoice.Play();
				Destroy(extraVoices[i], duration);
			}
		}

		if (randomizeStartPos)
			startPos = Random.value;

		audioPlayer.clip = grainSource;
		audioPlayer.time = startPos * grainSource.length;

		// A non-null envelope means both coroutines are running, so both are stopped before
		// restarting.
		if (activeEnvelope != null)
		{
			StopCoroutine(activeEnvelope);
			StopCoroutine(activeGranularization);
		}

		activeEnvelope = StartCoroutine(PlaySoundWithEnvelope());

		activeGranularization = StartCoroutine(Granularize());
	}

	private IEnumerator PlaySoundWithEnvelope()
	{
		audioPlayer.Play();

		float timer = 0;

		while (timer < 1f)
		{
			// timer is normalised to duration; with a duration of 2 it reaches 1 after 2 seconds,
			// when playback stops.
			timer += Time.deltaTime / duration;

			targetVolume = volumeCurve.Evaluate(timer);

			audioPlayer.volume = targetVolume;
			audioPlayer.pitch = pitchCurve.Evaluate(timer);
			yield return null;
		}

		audioPlayer.Stop();

		StopCoroutine(activeGranularization);

		activeEnvelope = null;
		activeGranularization = null;
	}

	private IEnumerator Granularize()
	{
		playheadPos = audioPlayer.time;

		while (true)
		{
			float drift = Random.Range(-driftRange, driftRange);

			float timeThisFrame = playheadPos + drift;

			// Drift can push the position past either end of the clip, so it is passed through
			// Utilities.ModFloat against the clip length less 0.01 s before being set.
			timeThisFrame = Utilities.ModFloat(timeThisFrame, grainSource.length - 0.01f);

			if (softgrains)
				yield return StartCoroutine(MicroFadeOutVolume());

			audioPlayer.time = timeThisFrame;

			playheadPos += speed * Time.deltaTime;

			// A realtime wait keeps grain length independent of Time.timeScale.
			yield return new WaitForSecondsRealtime(grainSize);

			if (softgrains)
				yield return StartCoroutine(MicroFadeInVolume());

			// Between the frame step and the grain step, the playhead advances at speed times
			// elapsed time.
			playheadPos += grainSize * speed;
		}
	}

	private IEnumerator MicroFadeOutVolume()
	{
		float timer = 0;

		while (timer < 1f)
		{
			// The step grows with timer itself: at 60 fps, timer goes 0.016, then 0.352, then past
			// 1, so a fade lasts about three frames.
			timer += Time.deltaTime + (timer * 20);
			audioPlayer.volume = Mathf.Lerp(targetVolume, 0f, timer);
			yield return null;
		}
	}

	private IEnumerator MicroFadeInVolume()
	{
		float timer = 0;

		while (timer < 1f)
		{
			timer += Time.deltaTime + (timer * 20);
			audioPlayer.volume = Mathf.Lerp(0f, targetVolume, timer);
			yield return null;
		}
	}
}
