using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One of the lab's wave sliders (a Slider on the same object); its place in
/// LabSpawner.waveSliders is the wave it sets.
/// </summary>
public class WaveSlider : MonoBehaviour
{
	private void Awake()
	{
		GetComponent<Slider>().onValueChanged.AddListener(OnValueChanged);
	}

	private void OnValueChanged(float value)
	{
		LabSpawner.Instance.AdjustWave(System.Array.IndexOf(LabSpawner.Instance.waveSliders, this), value);
	}
}
