// The example host: plays the game's part through the stand-ins and runs the plug-in, one frame
// for each line of standard input (see README.md).
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using AlwaysSprintMod;
using BepInEx;
using Pigeon.Movement;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

// Elapsed real seconds from here become Time.unscaledTime on each frame.
var clock = Stopwatch.StartNew();
// The first argument, if given, is the config folder; otherwise BepInEx/config under the working
// directory, made absolute.
Paths.ConfigPath = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine("BepInEx", "config"));
Directory.CreateDirectory(Paths.ConfigPath);

var plugin = new Plugin();
// Awake runs before the actions, player and guns exist; LoadScene below raises sceneLoaded once
// they do.
plugin.SendMessage("Awake");

var map = new InputActionAsset { name = "Controls" }.AddActionMap("Player");
InputAction sprint = map.AddAction("Sprint"), fire = map.AddAction("Fire");
var player = Player.LocalPlayer = new Player();
var gun = new Gun(player, ActionRule.CannotPerformDuring);
// A gun owned by a player other than the local one, allowing fire while sprinting.
new Gun(new Player(), ActionRule.CanPerformDuring);
SceneManager.LoadScene("Main");

int frame = 0;
string line;
while ((line = Console.ReadLine()) != null)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // The word gun flips the local gun's rule between the two values.
    if (words.Contains("gun"))
        gun.CanFireWhileSprinting = gun.CanFireWhileSprinting == ActionRule.CanPerformDuring
            ? ActionRule.CannotPerformDuring : ActionRule.CanPerformDuring;
    if (words.Contains("scene")) SceneManager.LoadScene("Main");
    // A button is held only while its word is on the line, so an empty line releases both.
    sprint.held = words.Contains("sprint");
    fire.held = words.Contains("fire");
    Time.unscaledTime = (float)clock.Elapsed.TotalSeconds;
    plugin.SendMessage("Update");
    // Invariant keeps a dot as the decimal point under any culture.
    Console.WriteLine(FormattableString.Invariant(
        $"frame {++frame} t={Time.unscaledTime:0.000} isTryingToSprint={player.isTryingToSprint} wantsToSprint={player.wantsToSprint}"));
}

plugin.SendMessage("OnDestroy");
