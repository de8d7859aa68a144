/*
 * Builds the title screen and the credits scenes, plus the AddEventSystem and AddButton helpers
 * that other scene builders use. Each title button only sets a save flag and asks SceneLoadManager
 * for a scene, so the buttons carry no scene logic of their own.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>The title screen (the first scene) and the credits.</summary>
public static partial class Scenes {

    public static EventSystem AddEventSystem() => new GameObject("EventSystem").AddComponent<EventSystem>();

    public static Button AddButton(string name, Transform parent, string label, UnityAction onClick) {
        var go = Art.Child(name, parent);
        go.AddComponent<Image>();
        var b = go.AddComponent<Button>();
        Text("Label", go.transform, label);
        // When onClick is null, the button is created with no listener at all.
        if (onClick != null) b.onClick.AddListener(onClick);
        return b;
    }

    static void Load(SceneLoadManager.SceneType scene) => SceneLoadManager.Instance.LoadScene(scene);

    static void TitleScreen() {
        Persistent();
        AddEventSystem();
        var menu = new GameObject("TitleMenu").transform;
        Text("Version", menu, "v" + SaveManager.releaseVersion);
        // PLAY and CREATIVE MODE both load the Lab and differ only in the creative flag, which is
        // set just before the load.
        AddButton("Lab", menu, "PLAY", () => { SaveManager.Instance.SetCreativeMode(false); Load(SceneLoadManager.SceneType.Lab); });
        AddButton("Creative", menu, "CREATIVE MODE", () => { SaveManager.Instance.SetCreativeMode(true); Load(SceneLoadManager.SceneType.Lab); });
        AddButton("LevelEditor", menu, "CITY EDITOR", () => Load(SceneLoadManager.SceneType.LevelEditor));
        // ARENA loads the ArenaLab scene type, not Arena.
        AddButton("Arena", menu, "ARENA", () => Load(SceneLoadManager.SceneType.ArenaLab));
        AddButton("Credits", menu, "CREDITS", () => Load(SceneLoadManager.SceneType.Credits));
        AddButton("ClearData", menu, "CLEAR SAVE DATA", () => SaveManager.Instance.ClearData());
    }

    static void Credits() {
        Persistent();
        var screen = new GameObject("Credits").AddComponent<CreditsScreen>();
        screen.scrollbar = Art.Child("Scrollbar", screen.transform).AddComponent<Scrollbar>();
        // The content is created with a RectTransform from the start so the cast below succeeds,
        // and SetParent with worldPositionStays false keeps its local values. Its size is then set
        // to 800 by 2000.
        var content = new GameObject("Content", typeof(RectTransform));
        content.transform.SetParent(screen.transform, false);
        screen.creditsContent = (RectTransform)content.transform;
        screen.creditsContent.sizeDelta = new Vector2(800f, 2000f);
        Text("Names", content.transform, "A GAME BY THE LAB TEAM");
    }
}
