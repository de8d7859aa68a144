using UnityEngine;

/// <summary>
/// Places one of its prefabs (a city piece or people) here, replacing what it placed before.
/// </summary>
public class RandomSpawner : MonoBehaviour
{
	public GameObject[] prefabs;

	private GameObject spawned;

	public void Spawn()
	{
		if (spawned != null)
			Destroy(spawned);

		spawned = Instantiate(prefabs[Random.Range(0, prefabs.Length)], transform.position, transform.rotation, transform);
		spawned.SetActive(true);
	}
}
