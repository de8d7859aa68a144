/*
 * Marks a defended city piece that explodes on first contact with the Terrain or Ground layer.
 * Once SetupCityDefense has assigned it a player, that impact also counts one mini point toward
 * the attacker; the scored flag prevents a second count.
 */
using UnityEngine;

public class ArenaPoint : MonoBehaviour
{
	private bool scored;

	public int playerIndex = -1;

	public void AssignPlayer(Material material, int newPlayerIndex)
	{
		playerIndex = newPlayerIndex;

		GetComponent<MeshRenderer>().sharedMaterial = material;
	}

	private void OnCollisionEnter(Collision collision)
	{
		if (!scored)
		{
			string layerName = LayerMask.LayerToName(collision.gameObject.layer);

			if (layerName == "Terrain" || layerName == "Ground")
				CashOut();
		}
	}

	private void CashOut()
	{
		scored = true;

		// Points left at index -1 still explode but score nothing.
		if (playerIndex > -1)
			ArenaManager.Instance.AwardMiniPoint();

		ParticleManager.Instance.PlayParticles(ParticleManager.ParticleType.BasicExplosion, transform.position);

		AudioManager.Instance.PlaySound(AudioManager.SoundType.Explosion, transform.position, 1f);

		Destroy(gameObject);
	}
}
