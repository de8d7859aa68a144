/*
 * Starting the mode hands it to ArenaManager.ConfigureArena, which needs ArenaManager.Instance,
 * set earlier in that manager's Awake.
 */
using UnityEngine;

public class ArenaModeBase : MonoBehaviour
{
	public enum ArenaMode
	{
		TowerDefense,
		EndZone,
		Sumo,
		Checkpoint,
		Carrier
	}

	public ArenaMode arenaMode;

	public bool useTeams;

	public Sprite modeIcon;

	public string displayName;

	public MonsterUpgrade.UpgradeType[] addedUpgrades;

	private void Start()
	{
		StartCoroutine(ArenaManager.Instance.ConfigureArena(this));
	}
}
