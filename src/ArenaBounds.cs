using UnityEngine;

/// <summary>
/// Trigger volume of an arena mode. Sumo: the ground outside the ring; a titan touching it is out
/// and the last one standing takes the round. Checkpoint: the first titan to reach it scores, then
/// the checkpoint moves.
/// </summary>
public class ArenaBounds : MonoBehaviour
{
	private bool triggered;

	private void OnTriggerEnter(Collider other)
	{
		if (triggered || !ArenaManager.gameplayActive)
			return;

		PlayerController pc = other.GetComponentInParent<PlayerController>();

		if (pc == null || !pc.enabled)
			return;

		ArenaManager arena = ArenaManager.Instance;

		if (arena.currentArenaModeBase.arenaMode == ArenaModeBase.ArenaMode.Sumo)
		{
			pc.enabled = false;
			arena.CheckForWinner();
			// Once the round is decided the ring waits for ResetTrigger.
			triggered = !ArenaManager.gameplayActive;
		}
		else if (arena.currentArenaModeBase.arenaMode == ArenaModeBase.ArenaMode.Checkpoint)
		{
			triggered = true;
			arena.AwardPoint(pc.spawnPoint.playerIndex);

			if (ArenaManager.gameplayActive)
				arena.NewCheckpoint();
		}
	}

	public void ResetTrigger()
	{
		triggered = false;
	}
}
