/*
 * Keeps one persistent record, through Rewired, of which controller family player one uses and
 * whether any joystick is present. Awake keeps the first instance across scene loads and
 * subscribes it to connection events. Start checks player 0's joysticks after two end-of-frame
 * waits. A connection event or UseControllerForInput can switch the platform later. ButtonSprites
 * returns the prompt sprites for the current platform.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using Rewired;

public class PlatformManager : MonoBehaviour {

    /// <summary>
    /// PlatformSpecificUI passes these names through ToString as Rewired action names, so each name
    /// must match an action exactly.
    /// </summary>
    public enum ControllerAction {
        Null,
        UIEnter,
        UICancel,
        UIExtra1,
        UIExtra2,
        UI_LeftStickHorizontal,
        UI_LeftStickVertical,
        UI_RightStickHorizontal,
        UI_RightStickVertical,
        UIHorizontal,
        UIVertical,
        UI_RightToggle,
        UI_LeftShoulder,
        UI_LeftShoulderRear,
        UI_RightShoulder,
        UI_RightShoulderRear,
        Game_LeftFoot,
        Game_RightFoot,
        Game_LeftArm,
        Game_RightArm,
        Game_Dance,
        Game_Special,
        Game_Power,
        Game_Throw,
        Game_PlayerHorizontalAxis,
        Game_CameraHorizontalAxis,
        Game_CinemaCamera,
        UI_Left,
        UI_Right,
        UI_Up,
        UI_Down,
        Game_ChangePower,
        Game_ChangeSpecial
    }

    /// <summary>
    /// The order is the index into buttonSprites: 0 and then 1.
    /// </summary>
    public enum PlatformType
    {
        XboxOne,
        PS4,
    }

    public static PlatformManager Instance;

    public bool noController;

    public TMP_SpriteAsset[] buttonSprites;

    public PlatformType platform = PlatformType.XboxOne;

    void Awake () {
        // Only the first instance subscribes, so the handler is never registered twice; later
        // copies destroy themselves.
        if (Instance == null) {
            Instance = this;
            ReInput.ControllerConnectedEvent += ControllerConnected;
            DontDestroyOnLoad(gameObject);
        } else {
            Destroy(gameObject);
        }
    }

    void ControllerConnected(ControllerStatusChangedEventArgs args) {
        Debug.Log("Connected controller " + args.name);
        Player player = ReInput.players.GetPlayer(0);
        // Acts only when player 0 has a joystick after the connection. The platform is then chosen
        // from the connecting device's name.
        if(player.controllers.Joysticks.Count > 0) {
            noController = false;   
            if(args.name.Contains("Sony")) {
                platform = PlatformType.PS4;
            }
            else {
                platform = PlatformType.XboxOne;
            }
        }
    }

	IEnumerator Start () {
        // Duplicates destroyed in Awake stop here.
        if(Instance != this) {
            yield break;
        }
        yield return new WaitForEndOfFrame();
        yield return new WaitForEndOfFrame();
        Player player = ReInput.players.GetPlayer(0);
        if(player.controllers.Joysticks.Count > 0) {
            // Only the first joystick's name is checked. Without a match the platform keeps its
            // current value.
            string controllerName = player.controllers.Joysticks[0].name;
            Debug.Log("Controller name = " + controllerName);
            if(controllerName.Contains("Sony")) {
                platform = PlatformType.PS4;
            }
        }
        else {
            // The only place that sets noController to true.
            noController = true;
            Debug.Log("No controllers found...");
        }
    }

    public TMP_SpriteAsset ButtonSprites() {
        // The platform value is the index, so buttonSprites needs an entry for each platform.
        return buttonSprites[(int)platform];
    }

    public void UseControllerForInput(string controllerName) {
        if (controllerName.Contains("Sony")) {
            platform = PlatformType.PS4;
        }
        else {
            platform = PlatformType.XboxOne;
        }
        // Removes keyboard and mouse maps from both player 0 and the system player after the
        // platform is chosen from the given name.
        ReInput.players.GetPlayer(0).controllers.maps.ClearMaps(ControllerType.Keyboard, false);
        ReInput.players.GetPlayer(0).controllers.maps.ClearMaps(ControllerType.Mouse, false);
        ReInput.players.SystemPlayer.controllers.maps.ClearMaps(ControllerType.Keyboard, false);
        ReInput.players.SystemPlayer.controllers.maps.ClearMaps(ControllerType.Mouse, false);
    }
}
