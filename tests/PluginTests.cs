using System;
using System.IO;
using AlwaysSprintMod;
using BepInEx;
using Pigeon.Movement;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Xunit;

// The plug-in keeps its state in static fields; xunit runs one class's tests one at a time.
public sealed class PluginTests : IDisposable
{
    private readonly string _configFile;
    private Plugin _plugin;
    private Player _player;
    private InputAction _sprint, _fire;

    public PluginTests()
    {
        foreach (var o in UnityEngine.Object.FindObjectsOfType<UnityEngine.Object>()) UnityEngine.Object.Destroy(o);
        Player.LocalPlayer = null;
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        _configFile = Path.Combine(Paths.ConfigPath, "valtafen.alwayssprint.cfg");
    }

    public void Dispose()
    {
        _plugin.SendMessage("OnDestroy");
        Directory.Delete(Paths.ConfigPath, true);
    }

    // Loads the plug-in as the host does; a stored config is on disk before Awake.
    private void Load(string storedConfig = null)
    {
        if (storedConfig != null)
        {
            Directory.CreateDirectory(Paths.ConfigPath);
            File.WriteAllText(_configFile, storedConfig);
        }
        _plugin = new Plugin();
        _plugin.SendMessage("Awake");
    }

    // The game's part: Sprint and Fire in an input asset, the local player with its gun, then the scene.
    private Gun StartScene()
    {
        var map = new InputActionAsset { name = "Controls" }.AddActionMap("Player");
        _sprint = map.AddAction("Sprint");
        _fire = map.AddAction("Fire");
        Player.LocalPlayer = _player = new Player();
        var gun = new Gun(_player, ActionRule.CannotPerformDuring);
        SceneManager.LoadScene("Main");
        return gun;
    }

    // One frame with the given buttons held; returns whether the local player sprints.
    private bool Frame(float time, bool sprint = false, bool fire = false)
    {
        _sprint.held = sprint;
        _fire.held = fire;
        Time.unscaledTime = time;
        _plugin.SendMessage("Update");
        Assert.Equal(_player.wantsToSprint, _player.isTryingToSprint);
        return _player.wantsToSprint;
    }

    // Fires, then releases Fire at the given time; returns whether the release frame sprints.
    private bool ReleaseFireAt(float time)
    {
        Frame(time - 0.1f, fire: true);
        return Frame(time);
    }

    [Fact]
    public void Load_WritesDefaultConfig()
    {
        Load();

        string text = File.ReadAllText(_configFile);
        Assert.Contains("[SprintSuppression]", text);
        Assert.Contains("ReSprintDelayMs = 300", text);
    }

    [Fact]
    public void Load_KeepsStoredDelayAndUsesIt()
    {
        Load("[SprintSuppression]\nReSprintDelayMs = 0\n");
        StartScene();

        Assert.Contains("ReSprintDelayMs = 0", File.ReadAllText(_configFile));
        Assert.True(ReleaseFireAt(10f));
    }
}
