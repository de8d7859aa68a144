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

	/// <summary>Hands on the save index of this stand, offset as LabSpawner.Start places the stands.</summary>
	private void SelectSlot()
	{
		int saveIndex = slotIndex;
		if (SaveManager.creativeMode) saveIndex += 15;
		if (slotIndex > 14) saveIndex += 15;
		SaveManager.Instance.SelectSlot(saveIndex);
	}
}
