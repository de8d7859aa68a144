using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A storage slot button (with a Button); pressing it saves to, loads from or picks a parent from
/// its slot, as LabSpawner.slotSelectionContext says.
/// </summary>
public class SaveSlotButton : MonoBehaviour
{
	public enum SlotSelectionContext
	{
		Save,
		Load,
		Parent
	}

	public int slotIndex;

	private void Awake()
	{
		GetComponent<Button>().onClick.AddListener(SelectSlot);
	}

	private void SelectSlot()
	{
		SaveManager.Instance.SelectSlot(slotIndex);
	}
}
