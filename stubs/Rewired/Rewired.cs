// Stand-in for Rewired (input): players whose action values the host sets (read as buttons and axes, rolled at
// the start of each frame), joysticks, keyboard maps and vibration levels.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Rewired
{
    public enum ControllerType { Keyboard = 0, Mouse = 1, Joystick = 2, Custom = 20 }

    public class Controller
    {
        public int id { get; internal set; }
        public string name { get; internal set; }
        public ControllerType type { get; internal set; }
    }

    public class Joystick : Controller { }

    public class ControllerStatusChangedEventArgs : EventArgs
    {
        public ControllerStatusChangedEventArgs(string name, int controllerId, ControllerType controllerType)
        {
            this.name = name; this.controllerId = controllerId; this.controllerType = controllerType;
        }
        public string name { get; }
        public int controllerId { get; }
        public ControllerType controllerType { get; }
    }

    public class ActionElementMap
    {
        internal ControllerType controllerType;
        internal string actionName;
        public KeyCode keyboardKeyCode { get; internal set; }
    }

    public class Player
    {
        // device: what the host set; now/last: the values of this frame and the one before.
        Dictionary<string, float> device = new Dictionary<string, float>(), now = new Dictionary<string, float>(), last = new Dictionary<string, float>();
        readonly Dictionary<int, (float level, float end)> motors = new Dictionary<int, (float, float)>();

        internal Player(int id, string name) { this.id = id; this.name = name; }

        public int id { get; }
        public string name { get; }
        public ControllerHelper controllers { get; } = new ControllerHelper();

        static float Get(Dictionary<string, float> d, string a) { return d.TryGetValue(a, out float v) ? v : 0f; }

        public float GetAxis(string actionName) { return Get(now, actionName); }
        public bool GetButton(string actionName) { return Get(now, actionName) > 0f; }
        public bool GetButtonDown(string actionName) { return Get(now, actionName) > 0f && Get(last, actionName) <= 0f; }
        public bool GetButtonUp(string actionName) { return Get(now, actionName) <= 0f && Get(last, actionName) > 0f; }

        public bool GetAnyButtonDown()
        {
            foreach (string a in now.Keys) if (GetButtonDown(a)) return true;
            return false;
        }

        /// <summary>A duration of 0 or less keeps the motor running until set again.</summary>
        public void SetVibration(int motorIndex, float motorLevel, float duration)
        {
            // The level is kept on the player even when no joystick is connected; Rewired applies
            // it to the player's joysticks.
            motors[motorIndex] = (motorLevel, duration > 0f ? Time.unscaledTime + duration : 0f);
        }

        // Host side.
        public void SetButton(string action, bool pressed) { device[action] = pressed ? 1f : 0f; }
        public void SetAxis(string action, float value) { device[action] = value; }
        public float GetVibration(int motor)
        {
            return motors.TryGetValue(motor, out var m) && (m.end == 0f || Time.unscaledTime < m.end) ? m.level : 0f;
        }

        internal void Roll() { last = now; now = new Dictionary<string, float>(device); }

        public sealed class ControllerHelper
        {
            internal readonly List<Joystick> joysticks = new List<Joystick>();
            public IList<Joystick> Joysticks { get { return joysticks; } }
            public MapHelper maps { get; } = new MapHelper();

            public sealed class MapHelper
            {
                readonly List<ActionElementMap> elementMaps = new List<ActionElementMap>();

                /// <summary>
                /// userAssignableOnly is ignored, so every map of the type is removed; Rewired,
                /// given true, removes only maps marked user-assignable.
                /// </summary>
                public void ClearMaps(ControllerType controllerType, bool userAssignableOnly)
                {
                    elementMaps.RemoveAll(m => m.controllerType == controllerType);
                }

                /// <summary>
                /// skipDisabledMaps is ignored, as maps here have no enabled state; the first map
                /// added for the type and action is returned, else null.
                /// </summary>
                public ActionElementMap GetFirstButtonMapWithAction(ControllerType controllerType, string actionName, bool skipDisabledMaps)
                {
                    return elementMaps.Find(m => m.controllerType == controllerType && m.actionName == actionName);
                }

                /// <summary>Host side: binds a keyboard key to an action.</summary>
                public void AddKeyboardMap(string actionName, KeyCode key)
                {
                    elementMaps.Add(new ActionElementMap { controllerType = ControllerType.Keyboard, actionName = actionName, keyboardKeyCode = key });
                }
            }
        }
    }

    public static class ReInput
    {
        static int nextJoystickId;

        public static event Action<ControllerStatusChangedEventArgs> ControllerConnectedEvent;
        public static PlayerHelper players { get; private set; }

        static ReInput() { Reset(); }

        /// <summary>Host side: fresh players (ids 0..playerCount-1 and the system player), no joysticks, no listeners.</summary>
        public static void Reset(int playerCount = 4)
        {
            Host.FrameStarted -= Roll;
            Host.FrameStarted += Roll;
            players = new PlayerHelper(playerCount);
            ControllerConnectedEvent = null;
            nextJoystickId = 0;
        }

        static void Roll() { foreach (Player p in players.AllPlayers) p.Roll(); }

        /// <summary>Host side: gives the player a joystick and raises ControllerConnectedEvent.</summary>
        public static void ConnectJoystick(int player, string name)
        {
            Joystick j = new Joystick { id = nextJoystickId++, name = name, type = ControllerType.Joystick };
            players.GetPlayer(player).controllers.joysticks.Add(j);
            ControllerConnectedEvent?.Invoke(new ControllerStatusChangedEventArgs(name, j.id, ControllerType.Joystick));
        }

        public sealed class PlayerHelper
        {
            readonly List<Player> players = new List<Player>(), all = new List<Player>();

            internal PlayerHelper(int count)
            {
                SystemPlayer = new Player(9999999, "SYSTEM");
                all.Add(SystemPlayer);
                for (int i = 0; i < count; i++) players.Add(new Player(i, "Player" + i));
                all.AddRange(players);
            }

            public int playerCount { get { return players.Count; } }
            /// <summary>The system player first, then Players.</summary>
            public IList<Player> AllPlayers { get { return all; } }
            public Player SystemPlayer { get; }
            public Player GetSystemPlayer() { return SystemPlayer; }
            public Player GetPlayer(int playerId) { return all.Find(p => p.id == playerId); }
        }
    }
}
