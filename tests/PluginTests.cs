using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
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
    /// <summary>
    /// Starts at 100, ahead of the times that tests pass to Frame directly, so time only moves
    /// forward once SprintsAfterRelease is used.
    /// </summary>
    private float _now = 100f;

    public PluginTests()
    {
        foreach (var o in UnityEngine.Object.FindObjectsOfType<UnityEngine.Object>()) UnityEngine.Object.Destroy(o);
        Player.LocalPlayer = null;
        // A new folder for each test keeps the tests' config files apart.
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        // The stub BaseUnityPlugin names the file after the plug-in's GUID plus .cfg.
        _configFile = Path.Combine(Paths.ConfigPath, "valtafen.alwayssprint.cfg");
    }

    public void Dispose()
    {
        _plugin.SendMessage("OnDestroy");
        Directory.Delete(Paths.ConfigPath, true);
    }

    // Loads the plug-in as the host does; a stored delay is on disk before Awake.
    private void Load(string storedDelay = null)
    {
        if (storedDelay != null)
        {
            Directory.CreateDirectory(Paths.ConfigPath);
            // Written before Awake so that Bind finds the stored value instead of the default.
            WriteDelay(storedDelay);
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
        // Both sprint fields must agree on every frame; the result is wantsToSprint.
        Assert.Equal(_player.wantsToSprint, _player.isTryingToSprint);
        return _player.wantsToSprint;
    }

    // Fires and releases Fire; returns whether sprint is back the given seconds after the release.
    private bool SprintsAfterRelease(float seconds)
    {
        // Each call moves 10 s on. With the default 300 ms, the first call holds fire at 109.9,
        // releases at 110 and checks at 110.29; a second call with 0.31 checks at 120.31.
        _now += 10f;
        Frame(_now - 0.1f, fire: true);
        Frame(_now);
        return Frame(_now + seconds);
    }

    private void WriteDelay(string value) =>
        File.WriteAllText(_configFile, $"[SprintSuppression]\nReSprintDelayMs = {value}\n");

    // Waits a few seconds at most for the condition, as the file watcher reports on its own thread.
    private static bool Eventually(Func<bool> condition)
    {
        // Polls every 20 ms for up to 5 s.
        for (var clock = Stopwatch.StartNew(); clock.Elapsed < TimeSpan.FromSeconds(5); Thread.Sleep(20))
            if (condition()) return true;
        return false;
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
        Load("0");
        StartScene();

        Assert.Contains("ReSprintDelayMs = 0", File.ReadAllText(_configFile));
        // With a stored delay of 0, sprint is back on the release frame's own time.
        Assert.True(SprintsAfterRelease(0f));
    }

    [Fact]
    public void Update_SprintsOnceThereIsALocalPlayer()
    {
        Load();
        StartScene();
        // The player exists, but there is no local player until the next line sets it.
        Player.LocalPlayer = null;

        Assert.False(Frame(1f));
        Player.LocalPlayer = _player;
        Assert.True(Frame(1.1f));
    }

    [Fact]
    public void SprintPress_TogglesWalking()
    {
        Load();
        StartScene();

        // Holding across two frames counts as one press: walking at 1.0, still walking at 1.1,
        // released at 1.2, and a new press at 1.3 brings sprint back.
        Assert.False(Frame(1f, sprint: true));
        Assert.False(Frame(1.1f, sprint: true));
        Assert.False(Frame(1.2f));
        Assert.True(Frame(1.3f, sprint: true));
    }

    [Fact]
    public void Fire_StopsSprintUntilDelayAfterRelease()
    {
        Load();
        StartScene();

        Assert.False(Frame(1f, fire: true));
        // 0.29 s is under the default 300 ms and 0.31 s is over it.
        Assert.False(SprintsAfterRelease(0.29f));
        Assert.True(SprintsAfterRelease(0.31f));
    }

    [Fact]
    public void Fire_KeepsSprintOnlyWithLocalActiveGunThatAllowsIt()
    {
        Load();
        var gun = StartScene();
        // The other player's gun allows firing while sprinting, yet sprint still stops at 1.0, so
        // only the local player's gun counts.
        new Gun(new Player(), ActionRule.CanPerformDuring);

        Assert.False(Frame(1f, fire: true));
        gun.CanFireWhileSprinting = ActionRule.CanPerformDuring;
        Assert.True(Frame(1.1f, fire: true));
        gun.Active = false;
        Assert.False(Frame(1.2f, fire: true));
    }

    [Fact]
    public void ConfigFileChange_IsAppliedClampedAndBadValueIgnored()
    {
        Load();
        StartScene();

        WriteDelay("100");
        // The change arrives on the watcher's thread, so the test polls: 0.15 s passes a 100 ms
        // delay.
        Assert.True(Eventually(() => SprintsAfterRelease(0.15f)));
        WriteDelay("5000");
        Assert.True(Eventually(() => !SprintsAfterRelease(0.5f)));
        // 5000 is clamped: 0.99 s still walks and 1.01 s sprints, so the delay is held to 1000 ms.
        Assert.False(SprintsAfterRelease(0.99f));
        Assert.True(SprintsAfterRelease(1.01f));
        WriteDelay("soon");
        // Gives the watcher time to see the bad value, which must leave the 1000 ms delay in
        // place.
        Thread.Sleep(500);
        Assert.False(SprintsAfterRelease(0.99f));
        Assert.True(SprintsAfterRelease(1.01f));
    }

    [Fact]
    public void SceneLoad_ResetsWalkingAndFireTimingAndHooksNewActions()
    {
        Load();
        StartScene();
        Frame(20f, sprint: true);
        Frame(20.1f, fire: true);
        Frame(20.2f);

        // Single throws unless exactly one asset is live; removing it leaves only the new scene's
        // actions.
        UnityEngine.Object.Destroy(Resources.FindObjectsOfTypeAll<InputActionAsset>().Single());
        StartScene();
        // Walking was toggled on at 20 and fire was released only 0.1 s before, so sprinting here
        // shows that the scene load reset both.
        Assert.True(Frame(20.3f));
        Assert.False(Frame(20.4f, fire: true));
        Frame(20.5f);
        // 0.5 s after release the delay has passed, so this press on the new Sprint action toggles
        // walking.
        Assert.False(Frame(21f, sprint: true));
    }

    [Fact]
    public void Hooking_FindsActionsInOtherAssetsAndFireOnceItExists()
    {
        Load();
        Player.LocalPlayer = _player = new Player();
        new Gun(_player, ActionRule.CannotPerformDuring);
        _sprint = new InputActionAsset { name = "Move" }.AddActionMap("Feet").AddAction("Sprint");
        // This Fire action is in no asset and never enabled, so firing it leaves sprint on.
        _fire = new InputAction();
        SceneManager.LoadScene("Main");

        Assert.True(Frame(1f, fire: true));
        _fire = new InputActionAsset { name = "Combat" }.AddActionMap("Weapons").AddAction("Fire");
        // With no new scene load, the Fire action added later stops sprint.
        Assert.False(Frame(1.1f, fire: true));
        Frame(2f);
        // One second after release, a press on the Sprint action in the Move asset's Feet map
        // toggles walking.
        Assert.False(Frame(3f, sprint: true));
    }

    [Fact]
    public void OnDestroy_StopsWatchingConfigFile()
    {
        Load();
        StartScene();

        _plugin.SendMessage("OnDestroy");
        WriteDelay("0");
        Thread.Sleep(500);
        // The change to 0 is no longer applied, so 0.1 s after release is still within 300 ms.
        Assert.False(SprintsAfterRelease(0.1f));
    }
}
