using UnityEngine;

/// <summary>The scene list: a builder per scene, as a scene file would make its objects.</summary>
public static partial class Scenes {
    public const string First = "Particles";

    public static void RegisterAll() {
        ConfigureInput();
        Host.RegisterScene("Particles", Particles);
        Host.RegisterScene("Controllers", Controllers);
        Host.RegisterScene("GrainAudio", GrainAudio);
        Host.RegisterScene("Randomizers", Randomizers);
        Host.RegisterScene("Faces", Faces);
        Host.RegisterScene("Organisms", Organisms);
    }
}
