/*
 * Builds the creative-mode upgrade screen by spawning one button per monster upgrade into five row
 * containers, then wires explicit controller navigation between them. Start runs as a coroutine:
 * it creates the buttons, links each to its neighbours, waits a frame, autofocuses a button and
 * resets every child scrollbar to zero. The initialized flag is shared with OnEnable so that later
 * re-enables reset the scrollbars only after Start has finished building the screen.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class CreativeUpgradesScreen : MonoBehaviour {

    public Transform[] upgradeContainers;
    public MonsterUpgradeButton creativeUpgradeButtonPrefab;

    bool initialized;

    // Use this for initialization
    IEnumerator Start () {

        // The row count is fixed at five, so both UpgradeManager.Instance.monsterUpgrades and
        // upgradeContainers need at least five entries. Row i of upgrades goes into container i.
        for(int i = 0; i < 5; i++){
            for(int j = 0; j < UpgradeManager.Instance.monsterUpgrades[i].upgrades.Length; j++){
                MonsterUpgradeButton newBtn = Instantiate(creativeUpgradeButtonPrefab);
                newBtn.gameObject.SetActive(true);
                // Setting the parent keeps world position, so the local transform is reset right
                // after to put the button at the container origin with unit scale.
                newBtn.transform.parent = upgradeContainers[i];

                newBtn.transform.localPosition = Vector3.zero;
                newBtn.transform.localScale = Vector3.one;
                newBtn.transform.localRotation = Quaternion.identity;

                newBtn.AssignUpgradeToButton(UpgradeManager.Instance.monsterUpgrades[i].upgrades[j].mu);
            }
        }

        //SET UP NAVIGATION
        for(int i = 0; i < upgradeContainers.Length; i++){
            for(int j = 0; j < upgradeContainers[i].childCount; j++){
                Button child = upgradeContainers[i].GetChild(j).GetComponent<Button>();

                Navigation nav = new Navigation();
                nav.mode = Navigation.Mode.Explicit;

                if(j > 0){
                    nav.selectOnLeft = upgradeContainers[i].GetChild(j-1).GetComponent<Selectable>();
                }
                if(j < upgradeContainers[i].childCount-1){
                    nav.selectOnRight = upgradeContainers[i].GetChild(j+1).GetComponent<Selectable>();
                }
                if(i > 0){
                    nav.selectOnUp = upgradeContainers[i-1].GetComponent<Selectable>();
                }
                if(i < upgradeContainers.Length-1){
                    nav.selectOnDown = upgradeContainers[i+1].GetComponent<Selectable>();
                }

                child.navigation = nav;
            }
        }

        // Waits one frame so the newly created buttons have existed for a frame before autofocus
        // and the scrollbar reset run.
        yield return null;
        GetComponentInChildren<UIAutofocus>().AutoSelect();

        Scrollbar[] scrollBars = GetComponentsInChildren<Scrollbar>();
        for(int i = 0; i < scrollBars.Length; i++){
            scrollBars[i].value = 0f;
        }

        initialized = true;
    }

    /// <summary>
    /// OnEnable also fires before the first Start, so the initialized guard skips the reset until
    /// Start has filled the screen.
    /// </summary>
    void OnEnable(){
        if(initialized){
            Scrollbar[] scrollBars = GetComponentsInChildren<Scrollbar>();
            for(int i = 0; i < scrollBars.Length; i++){
                scrollBars[i].value = 0f;
            }
        }
    }

}
