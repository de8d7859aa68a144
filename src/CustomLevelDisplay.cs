/*
 * In creative mode, lists the saved custom levels as mission buttons laid out in a grid, then
 * refreshes the mission map. Outside creative mode it hides itself.
 */
using UnityEngine;
using TMPro;

public class CustomLevelDisplay : MonoBehaviour {

    public GameObject customLevelButtonPrefab;

    void Start () {
        if(SaveManager.creativeMode){
            SetupCustomLevels();
        } else {
            gameObject.SetActive(false);
        }
    }

    void SetupCustomLevels(){
        // Lists every file in the level-editor save folder for the current save version. Only
        // files with the exact ".lvl" extension become buttons.
        string[] levelFiles = System.IO.Directory.GetFiles(Utilities.GetLevelEditorSavePath(SaveManager.saveVersion) + "/");

        int customLevelCount = 0;
        for(int i = 0; i < levelFiles.Length; i++){
            
            string extension = System.IO.Path.GetExtension(levelFiles[i]);

            if(extension == ".lvl"){
                string levelName = System.IO.Path.GetFileNameWithoutExtension(levelFiles[i]);

                var newLevel = Instantiate(customLevelButtonPrefab);
                newLevel.SetActive(true);
                newLevel.transform.parent = transform;
                //Assign the level name to the button
                newLevel.GetComponentInChildren<TextMeshPro>().text = levelName;
                //Attach a custom path to the button on the mission map
                MissionButton btn = newLevel.GetComponent<MissionButton>();
                // The button keeps the full file path, so the mission map can load that file.
                btn.customPath = levelFiles[i];

                //Position the level button in a neat file
                //Move this object to the spot
                newLevel.transform.position = transform.position;
                // Rows alternate around the centre line: 0, +2, -2, +4, -4 units along forward.
                int[] rowPositions = new int[5]{
                    0, 2, -2, 4, -4
                };
                //Arrange in rows
                int desiredRow = customLevelCount%5;
                // Five levels fill a column before the next one starts 2 units further left. For
                // example, the 8th level (count 7) has row 2 and column 1, so it sits 2 units left
                // and 2 units back.
                int desiredColumn = customLevelCount/5;
                newLevel.transform.position += desiredColumn * -Vector3.right * 2f;
                newLevel.transform.position += rowPositions[desiredRow] * Vector3.forward;
                customLevelCount++;
            }
        }
        // Runs once after every button is placed, including when no .lvl files were found.
        FindObjectOfType<MissionMap>().UpdateMissionDisplay();
    }
}
