/*
 * Gives every test a private working folder, so config files written through BepInEx land where
 * ConfigPath looks, plus a console buffer that Log reads. These settings are process-wide, so the
 * assembly attribute makes the tests run one at a time.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using AdventureBackpacks;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GalriLin.Tests;

// Each test starts in its own folder with the log captured and the plug-in's one-time state
// cleared; what it built is destroyed afterwards.
public abstract class Host : IDisposable
{
    private readonly TextWriter _console = Console.Out;
    private readonly StringWriter _log = new();
    private readonly string _folder = Directory.CreateTempSubdirectory("galrilin").FullName;

    protected Host()
    {
        Directory.SetCurrentDirectory(_folder);
        Console.SetOut(_log);
        // Vulkan keeps the plug-in off its headless path, and a test can still set Null after
        // construction.
        SystemInfo.graphicsDeviceType = GraphicsDeviceType.Vulkan;
        BackpackSway.EnableSway = true;
        BackpackCapeCloth.EnableCapeCloth = true;
        // The flag is private and static, so reflection resets it; otherwise one test's
        // registration would carry into the next.
        typeof(EffectQualities).GetField("_registered", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
    }

    protected string Log => _log.ToString();

    protected string ConfigPath(string guid) => Path.Combine(_folder, "BepInEx", "config", guid + ".cfg");

    // As BepInEx's chain loader: one manager object, AdventureBackpacks first, then the plug-in.
    protected static void Start(Action beforePlugin = null)
    {
        var manager = new GameObject("BepInEx_Manager");
        manager.AddComponent<AdventureBackpacksPlugin>();
        // Runs between the two components, so a test can change AdventureBackpacks state before
        // the plug-in reads it.
        beforePlugin?.Invoke();
        manager.AddComponent<Plugin>();
    }

    public void Dispose()
    {
        foreach (var root in Resources.FindObjectsOfTypeAll<GameObject>().Where(gameObject => gameObject.transform.parent == null))
            UnityEngine.Object.DestroyImmediate(root);
        foreach (var asset in Resources.FindObjectsOfTypeAll<UnityEngine.Object>()) UnityEngine.Object.DestroyImmediate(asset);
        Console.SetOut(_console);
        Directory.SetCurrentDirectory(Path.GetTempPath());
        Directory.Delete(_folder, true);
    }
}
