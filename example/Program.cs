using System;
using System.IO;
using UnityEngine;

/// <summary>
/// The start: registers a builder per scene, loads the first one and runs the player loop on typed commands.
/// Options: --data DIR (Application.persistentDataPath, default ./data), --scene NAME (the first scene).
/// </summary>
public static class Program {
    public static int Main(string[] args) {
        string data = Path.Combine(Directory.GetCurrentDirectory(), "data");
        string scene = null;
        for (int i = 0; i + 1 < args.Length; i++) {
            if (args[i] == "--data") data = args[++i];
            else if (args[i] == "--scene") scene = args[++i];
        }
        Directory.CreateDirectory(data);
        Application.persistentDataPath = data;
        Application.streamingAssetsPath = Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
        Scenes.RegisterAll();
        var console = new Commands(Console.Out);
        console.Run("scene " + (scene ?? Scenes.First));
        string line;
        while ((line = Console.ReadLine()) != null) {
            if (!console.Run(line)) break;
        }
        return 0;
    }
}
