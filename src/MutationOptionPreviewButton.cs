/*
 * Shows one mutation option as a selectable preview slot. NewPreview removes the standby cover,
 * enables the button and fills each child StatDisplay with the new value and its change from an
 * optional comparison monster. Standby disables the slot behind a cover with a status message.
 * Submitting hides the parent UIControlHandler and asks LabSpawner to propagate from this slot's
 * index, or reports insufficient fuel.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

public class MutationOptionPreviewButton : MonoBehaviour, ISubmitHandler
{
    int index;
    private void Start()
    {
        // The slot is identified by its parent's sibling position, so hierarchy order decides
        // which preview LabSpawner propagates; until Start runs, index is 0.
        index = transform.parent.GetSiblingIndex();
    }

    public void OnSubmit(BaseEventData eventData)
    {
        // An active cover means Standby ran after the last NewPreview, so the submission is
        // ignored.
        if (standbyCover.activeSelf)
        {
            return;
        }

        if (SaveManager.Instance.FuelLevel() >= LabSpawner.Instance.GetPropagationCost())
        {
            GetComponentInParent<UIControlHandler>().gameObject.SetActive(false);
            LabSpawner.Instance.PropagateFromPreview(index);
        }
        else
        {
            NotificationManager.Instance.NewBasicNotification("Insufficient fuel, it will recharge eventually", NotificationManager.NotificationType.Error);

            // The fuel conversion prompt appears whenever the CashToFuel level is 0 or more.
            if (UpgradeManager.Instance.GetUpgradeLevel(UpgradeManager.UpgradeType.CashToFuel) >= 0)
            {
                LabSpawner.Instance.ShowFuelConversion();
            }
        }
    }

    public GameObject bigPreview;
    public GameObject standbyCover;
    bool standby = true;
    public void Standby(bool available)
    {
        GetComponent<Button>().interactable = false;
        standbyCover.SetActive(true);

        if (available)
        {
            standbyCover.GetComponentInChildren<TMP_Text>().text = "Please Standby...";
        }
        else
        {
            standbyCover.GetComponentInChildren<TMP_Text>().text = "Requires Upgrade";
        }
    }

    private void Update()
    {
        // Only the selected slot drives the shared big preview, which copies this slot's texture
        // each frame while the button is held.
        if (EventSystem.current.currentSelectedGameObject == gameObject)
        {
            if (PlayerManager.Instance.PlayerOne().GetButton("UI_RightShoulderRear") && !standbyCover.activeSelf)
            {
                bigPreview.SetActive(true);
                bigPreview.GetComponentInChildren<RawImage>().texture = GetComponent<RawImage>().texture;
            }
            else
            {
                bigPreview.SetActive(false);
            }
        }
    }

    public void NewPreview(MonsterData data, MonsterData oData = null)
    {
        standbyCover.SetActive(false);
        GetComponent<Button>().interactable = true;

        //select
        if (index == 0 && !TutorialManager.Instance.tutorialDisplay.gameObject.activeSelf && gameObject.activeInHierarchy)
        {
            EventSystem.current.SetSelectedGameObject(gameObject);
            GetComponent<Button>().Select();
        }

        AudioManager.Instance.PlayUISound(AudioManager.UISoundType.Submit);
        //now update all the displays
        StatDisplay[] displays = GetComponentsInChildren<StatDisplay>();

        foreach (StatDisplay d in displays)
        {
            // Without oData every display gets a difference of 0.
            float difference = 0;

            if (d.useStat)
            {
                float lvl = data.GetStat(d.stat);

                if (oData != null)
                {
                    float olvl = oData.GetStat(d.stat);
                    difference = lvl - olvl;

                    // EnergyEfficiency's change is negated, so a rise from 3 to 5 is passed as -2.
                    if(d.stat == MonsterData.StatType.EnergyEfficiency)
                    {
                        difference *= -1f;
                    }
                }

                d.UpdateDisplay(lvl, difference);
            }
            else
            {
                float lvl = data.GetResistance(d.resistance);

                if (oData != null)
                {
                    float olvl = oData.GetResistance(d.resistance);
                    difference = lvl - olvl;
                }

                d.UpdateDisplay(lvl, difference);
            }
        }
    }
}
