/*
 * An asset listing the enemy prefabs in one wave, plus an intro sound.
 */
using UnityEngine;

public class EnemyWave : ScriptableObject {
	public GameObject[] enemies;

	public AudioClip introSound;
}
