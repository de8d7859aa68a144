/*
 * Adjusts button prompts in a TextMeshPro label to the current input. Two frames after start, a
 * label using the checked sprite asset gets the platform's button sprites. With no controller
 * present, sprite tags in its text are also replaced by the keyboard key bound to each action, in
 * brackets, shrunk, bold and coloured. GetButtonMapString finds that key in Rewired's system
 * player keyboard maps, and FormatKeyCode shortens the key name.
 */
using System.Collections;
using UnityEngine;
using TMPro;
using Rewired;

public class PlatformSpecificUI : MonoBehaviour {

    public PlatformManager.ControllerAction controllerAction;
    public PlatformManager.ControllerAction[] controllerActions;
    
    IEnumerator Start () {
        // PlatformManager looks for controllers at the end of the frame after its own Start, so
        // two frames pass before noController and the platform are read.
        yield return null;
        yield return null;
        if (PlatformManager.Instance) {
            TMP_Text textComponent = GetComponent<TMP_Text>();
            // Labels that use any other sprite asset are left untouched.
            if (textComponent != null && textComponent.spriteAsset.name == "xbox_buttons") {
                textComponent.spriteAsset = PlatformManager.Instance.ButtonSprites();
                // The single action is used when it is set; otherwise the array replaces tags in
                // order, each action taking the next sprite tag; an action with no key keeps its
                // sprite.
                if (PlatformManager.Instance.noController && controllerAction != PlatformManager.ControllerAction.Null) {
                    // The tag runs from the first sprite-name opening to the first closing quote
                    // and bracket, plus those two characters. In Press <sprite name="A"> to jump,
                    // the span <sprite name="A"> is replaced.
                    int startOfButton = textComponent.text.IndexOf("<sprite name=\"");
                    int endOfButton = textComponent.text.IndexOf("\">");
                    string buttonTextToReplace = textComponent.text.Substring(startOfButton, endOfButton - startOfButton + 2);
                    string replaceString = GetButtonMapString(controllerAction.ToString());  
                    if(!string.IsNullOrEmpty(replaceString)) {
                        replaceString = FormatKeyCode(replaceString);
                        // A single key name is cut to three characters: Space becomes spa.
                        if (replaceString.Length > 3) {
                            replaceString = replaceString.Substring(0, 3);
                        }
                        replaceString = "[" + replaceString + "]";
                        replaceString = "<size=65%><b>" + replaceString + "</b><size=100%>";
                        replaceString = "<color=#4A60B8FF>" + replaceString + "</color>";
                        // Replace swaps every copy of that exact tag in the text.
                        textComponent.text = textComponent.text.Replace(buttonTextToReplace, replaceString);
                    }
                }
                else if(PlatformManager.Instance.noController && controllerActions != null) {
                    int nextButton = 0;
                    for(int i = 0; i < controllerActions.Length; i++) {
                        // After a replacement the tag is gone, so searching from the same offset
                        // finds the next tag. After a failed lookup, nextButton moves to the end
                        // of the kept tag so that it is skipped.
                        int startOfButton = textComponent.text.IndexOf("<sprite name=\"", nextButton);
                        if (startOfButton < 0) {
                            break;
                        }
                        int endOfButton = textComponent.text.IndexOf("\">", startOfButton);
                        string buttonTextToReplace = textComponent.text.Substring(startOfButton, endOfButton - startOfButton + 2);
                        string replaceString = GetButtonMapString(controllerActions[i].ToString());  
                        if(!string.IsNullOrEmpty(replaceString)) {
                            replaceString = FormatKeyCode(replaceString);
                            // List entries allow five characters: LeftShift becomes leftshift and
                            // then lefts.
                            if (replaceString.Length > 5) {
                                replaceString = replaceString.Substring(0, 5);
                            }
                            replaceString = "[" + replaceString + "]";
                            replaceString = "<size=65%><b>" + replaceString + "</b><size=100%>";
                            replaceString = "<color=#4A60B8FF>" + replaceString + "</color>";
                            textComponent.text = textComponent.text.Replace(buttonTextToReplace, replaceString);
                        }
                        else {
                            nextButton = endOfButton;
                        }
                    }
                }
            }
        } 
	}

    public static string GetButtonMapString(string action) {
        // An empty result tells the caller to keep the sprite.
        ActionElementMap aem = ReInput.players.GetSystemPlayer().controllers.maps.GetFirstButtonMapWithAction(ControllerType.Keyboard, action, true);
        if (aem != null) {
            // The name of the KeyCode value, such as LeftArrow.
            return aem.keyboardKeyCode.ToString();
        }
        else {
            Debug.Log("No keycode found for action " + action);
            return string.Empty;
        }
    }

    public static string FormatKeyCode(string keycode) {
        // Lowercasing first lets the lowercase patterns match. LeftArrow becomes left, Minus
        // becomes - and LeftBracket becomes [.
        keycode = keycode.ToLower();
        keycode = keycode.Replace("arrow", string.Empty);
        keycode = keycode.Replace("minus","-");
        keycode = keycode.Replace("equals", "=");
        keycode = keycode.Replace("comma", ",");
        keycode = keycode.Replace("period", ".");
        keycode = keycode.Replace("leftbracket", "[");
        keycode = keycode.Replace("rightbracket", "]");
        keycode = keycode.Replace("slash", "/");
        return keycode;
    }
}
