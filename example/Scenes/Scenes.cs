/*
 * Binds the keyboard input maps once, then registers each scene builder with Host under its scene
 * name and marks TitleScreen as the first scene.
 */
using UnityEngine;

/// <summary>The scene list: a builder per scene, as a scene file would make its objects.</summary>
public static partial class Scenes {
    public const string First = "TitleScreen";

    public static void RegisterAll() {
        // Input maps are bound here, ahead of every registration, rather than inside any one scene
        // builder.
        ConfigureInput();
        Host.RegisterScene("Particles", Particles);
        Host.RegisterScene("Controllers", Controllers);
        Host.RegisterScene("GrainAudio", GrainAudio);
        Host.RegisterScene("Randomizers", Randomizers);
        Host.RegisterScene("Faces", Faces);
        Host.RegisterScene("Lab", LabScene);
        Host.RegisterScene("Organisms", Organisms);
        Host.RegisterScene("TitleScreen", TitleScreen);
        Host.RegisterScene("Credits", Credits);
        Host.RegisterScene("Mission", MissionScene);
        Host.RegisterScene("LevelEditor", LevelEditorScene);
        Host.RegisterScene("Arena", Arena);
        Host.RegisterScene("ArenaLab", ArenaLab);
    }
}
