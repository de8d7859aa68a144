using UnityEngine;

/// <summary>
/// Marks the arena lab scene, where titans are made for arena matches (born at the arena scale).
/// </summary>
public class ArenaLabManager : MonoBehaviour
{
	public static ArenaLabManager Instance;

	private void Awake()
	{
		Instance = this;
	}

	/// <summary>
	/// As a mission's start does, the tube's titan becomes the active monster (packed, moved under
	/// MonsterManager and hidden) and the arena loads. With an empty tube, nothing happens.
	/// </summary>
	public void GoToArena()
	{
		GameObject titan = LabSpawner.Instance.GetActiveTube().currentOccupant;
		if (titan == null)
		{
			return;
		}
		titan.GetComponent<MonsterData>().PackData();
		MonsterManager.Instance.activeMonster = titan;
		titan.transform.parent = MonsterManager.Instance.transform;
		titan.SetActive(false);
		SceneLoadManager.Instance.LoadScene(SceneLoadManager.SceneType.Arena);
	}
}
