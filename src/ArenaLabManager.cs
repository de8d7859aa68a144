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
}
