using System;
using System.IO;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>A fresh engine per test: scenes from the example's builders, a fresh data folder.</summary>
public abstract class Engine : IDisposable {
    protected readonly string data = Path.Combine(Path.GetTempPath(), "game-test-" + Guid.NewGuid().ToString("N"));

    protected Engine() {
        Host.Reset();
        Directory.CreateDirectory(data);
        Application.persistentDataPath = data;
        Application.streamingAssetsPath = Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
        Scenes.RegisterAll();
    }

    protected static void Load(string scene) { Host.LoadSceneNow(scene); Host.Step(); }
    protected static void Frames(int n) => Host.Step(n);
    protected static GameObject Find(string path) => Commands.Find(path);

    /// <summary>Runs frames until done holds (at most limit of them), and asserts that it does.</summary>
    protected static void Until(Func<bool> done, int limit = 3000) {
        for (int i = 0; i < limit && !done(); i++) Frames(1);
        Assert.True(done());
    }

    /// <summary>What the engine prints (logs, caught exceptions) while run runs.</summary>
    protected static string Logged(Action run) {
        var log = new StringWriter();
        var console = Console.Out;
        Console.SetOut(log);
        try { run(); } finally { Console.SetOut(console); }
        return log.ToString();
    }

    public void Dispose() {
        Host.Reset();
        try { Directory.Delete(data, true); } catch (IOException) { }
    }
}
