using UnityEngine;

/// <summary>
/// The EndZone ball (tagged "ScoreTrigger"); goes back to where it started, at rest, after each
/// point.
/// </summary>
public class SuperBoulder : MonoBehaviour
{
	private Vector3 startPosition;

	private Quaternion startRotation;

	private void Awake()
	{
		startPosition = transform.position;
		startRotation = transform.rotation;
	}

	public void ResetPosition()
	{
		Rigidbody rb = GetComponent<Rigidbody>();
		rb.velocity = Vector3.zero;
		rb.angularVelocity = Vector3.zero;
		transform.position = startPosition;
		transform.rotation = startRotation;
	}
}
