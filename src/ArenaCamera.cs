using UnityEngine;

/// <summary>
/// The arena's camera rig. Players turn it about the vertical axis with the right stick.
/// </summary>
public class ArenaCamera : MonoBehaviour
{
	public static ArenaCamera Instance;

	private void Awake()
	{
		Instance = this;
	}

	public void RotateCamera(float degrees)
	{
		transform.Rotate(0f, degrees, 0f, Space.World);
	}
}
