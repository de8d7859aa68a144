using UnityEngine;

/// <summary>
/// Goal zone. Scores only once until ResetArena calls ResetZone.
/// </summary>
public class ArenaScoreZone : MonoBehaviour
{
	public int scoringIndex;

	private bool scored;

	private void OnTriggerEnter(UnityEngine.Collider other)
	{
		if (other.tag == "ScoreTrigger" && !scored)
		{
			scored = true;
			ArenaManager.Instance.AwardPoint(scoringIndex);
			// No reset after the point that ended the match (or started sudden death's own reset).
			if (ArenaManager.gameplayActive)
				StartCoroutine(ArenaManager.Instance.ResetArena());
		}
	}

	public void ResetZone()
	{
		scored = false;
	}
}
