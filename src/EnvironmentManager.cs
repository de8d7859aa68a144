/*
 * Drives the time-of-day and weather look. From hour and chanceOfPrecipitation it sets the sun
 * angle, intensity and colour, sky and water colours, cloud cutoff, stars, rain and a lightning
 * storm. Instance is set in Awake for other scripts, which call IsDay, AdjustTime and
 * MakeExplosion. It runs in edit mode, so Awake sets Instance in the editor as well, while Start
 * randomizes only in play mode.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[ExecuteInEditMode]
public class EnvironmentManager : MonoBehaviour
{
	public static EnvironmentManager Instance;

	public Material skydomeMat;
	public Material waterMat;
	public Material cloudMat;
	public Light sun;

	public GameObject stars;

	public Gradient domeColourUpper;
	public Gradient domeColourLower;

	public Gradient lightColour;

	public Gradient waterColour;

	public ParticleSystem rain;

	public AudioClip thunderClip;
	
	public float hour;
	/// <summary>
	/// Must be non-empty, because an hour is picked at random from it.
	/// </summary>
	public int[] desiredHours;

	bool daytime;
	Coroutine storm;

	public float chanceOfPrecipitation = 0.1f;

	void Awake()
	{
		Instance = this;
	}

	void Start()
	{
		if(Application.isPlaying){
			// Applies the serialized hour first, then RandomizeTime picks a new hour and updates
			// again.
			UpdateEnvironment();
			RandomizeTime();
		}
	}

	void RandomizeTime(){
		hour = desiredHours[Random.Range(0, desiredHours.Length)];

		if(SettingsManager.alwaysDay){
			// The alwaysDay setting overrides the random pick with 13:00.
			hour = 13;
		}

		// Inside the level editor, or with weather turned off, the chance stays at 0.1.
		if(LevelEditorTool.Instance == null && !SettingsManager.noWeather){
			chanceOfPrecipitation = Random.value;
		} else {
			chanceOfPrecipitation = 0.1f;
		}
		UpdateEnvironment();
	}

	public void AdjustTime(int direction){

		hour += direction;

		UpdateEnvironment();
	}

	void UpdateEnvironment(){
		hour = Utilities.ModFloat(hour, 24);
		
		float normalizedTime = hour / 24f;
		// The sun swings across twice a day. For example, 12:00 gives 0.5, an angle of 0°. 9:00
		// gives 0.25, an angle of -45°. 6:00 and 18:00 wrap to 0, which is clamped to 0.2, an
		// angle of -54°.
		float dayOrNight = (normalizedTime*2f + 0.5f) % 1f;
		dayOrNight = Mathf.Clamp(dayOrNight, 0.2f, 0.8f);
		sun.transform.parent.eulerAngles = new Vector3(-15f, 0f, dayOrNight * 180f - 90f);

		cloudMat.SetFloat("_Cutoff", chanceOfPrecipitation);

		daytime = true;
		// Night is before 6:00 or after 18:00. Shadow strength is only changed in daytime, where
		// heavier weather dims both the light and the shadows.
		if(normalizedTime < 0.25f || normalizedTime > 0.75f){
			sun.intensity = 0.2f;
			daytime = false;
			stars.SetActive(true);
		}else{
			sun.intensity = 1 - chanceOfPrecipitation;
			sun.shadowStrength = 1 - chanceOfPrecipitation;
			stars.SetActive(false);
		}

		if(LevelEditorTool.Instance == null){
			if(chanceOfPrecipitation > 0.75f){
				var rem = rain.emission;
				// Rain starts above 0.75 with a rate of 200 times the chance, so 0.8 gives 160 per
				// second.
				rem.rateOverTime = new ParticleSystem.MinMaxCurve(200f * (chanceOfPrecipitation));
				rain.Play();

				// The first environment update above 0.9 starts the storm, which runs for the rest
				// of the scene.
				if(chanceOfPrecipitation > 0.9f && storm == null)
					storm = StartCoroutine(Storm());
			}
		}

		sun.color = lightColour.Evaluate(normalizedTime);
		Color skydomeUpper = domeColourUpper.Evaluate(normalizedTime);
		Color skydomeLower = domeColourLower.Evaluate(normalizedTime);
		skydomeMat.SetColor("_TopColor", skydomeUpper);
		skydomeMat.SetColor("_BottomColor", skydomeLower);
		
		// Water takes a colour 75% of the way from the lower to the upper sky colour, at alpha
		// 0.75.
		Color waterSurfaceColor = Color.Lerp(skydomeLower, skydomeUpper, 0.75f);
		waterSurfaceColor.a = 0.75f;
		waterMat.SetColor("_Color", waterSurfaceColor);
	}

	public bool IsDay(){
		return daytime;
	}

	public void MakeExplosion(float explosionRadius, float explosionForce, float destructionForce, Vector3 position){

		//Make the explosion sound effect
		AudioManager.Instance.PlaySound(AudioManager.SoundType.Explosion, position, 1f);

		// Each call creates a new "Explosion" object to carry the effect.
		GameObject explosionObject = new GameObject("Explosion");
		Explosion explosion = explosionObject.AddComponent<Explosion>();

		explosion.Explode(explosionRadius, explosionForce, destructionForce, position);
	}

	IEnumerator Storm(){
		//Only show warnings during gameplay
		if(Application.isPlaying){
			Debug.Log("A storm is brewing");
			while(true){
				// Random.Range with two ints excludes the maximum, so flashes come every 10 to 19
				// whole seconds.
				yield return new WaitForSeconds(Random.Range(10, 20));

				float cachedIntensity = sun.intensity;
				// The flash jumps to 10, holds for 0.25 to 1 second, plays thunder at a pitch of
				// 0.8 to 1.2, then fades back to the cached intensity over 0.25 seconds.
				sun.intensity = 10f;

				yield return new WaitForSeconds(Random.Range(0.25f, 1f));
				
				float timer = 0f;
				AudioManager.Instance.PlayOneoffSound(thunderClip, 1f, Random.Range(0.8f, 1.2f));
				while(timer < 1f){
					timer += Time.deltaTime / 0.25f;
					sun.intensity = Mathf.Lerp(10f, cachedIntensity, timer);
					yield return null;
				}
			}
		}
	}

	public bool IsRoomLit(){
		return (!daytime);
	}
}
