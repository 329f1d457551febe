/*
 * Keeps the local player sprinting by default unless they toggle walking, by writing a sprint
 * decision into two sprint fields on the player through reflection every frame. Update reads the
 * Sprint and Fire input actions. Each Sprint press flips a walk toggle. Fire suppresses sprint
 * unless an active gun's fire constraints allow firing during sprint. After Fire is released,
 * sprint resumes only once a configurable delay has passed. Field lookups run in Awake, and Update
 * retries the sprint fields until both are found. Input actions are found lazily and searched for
 * again after each scene load. A file watcher flags config edits, and Update reloads them on the
 * main thread.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Pigeon.Movement;

namespace AlwaysSprintMod
{
    [BepInPlugin("valtafen.alwayssprint", "AlwaysSprint", "1.4.2.0")]
    [BepInProcess("Mycopunk.exe")]
    [MycoMod(null, ModFlags.IsClientSide)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Static copy of the plugin's log source, assigned at the start of Awake.
        /// </summary>
        internal static ManualLogSource Logger;

        private static FieldInfo _isTryingToSprintField;
        private static FieldInfo _wantsToSprintField;
        /// <summary>
        /// True only when both sprint fields were found; until then Update does nothing but retry
        /// the lookup.
        /// </summary>
        private static bool _fieldsResolved;

        private static InputAction _sprintAction;
        private static InputAction _fireAction;
        /// <summary>
        /// Set only once both Sprint and Fire have been found, which stops the per-frame search.
        /// </summary>
        private static bool _actionHooked;
        /// <summary>
        /// When true the player walks instead of sprinting; it flips on each new Sprint press and
        /// is cleared on scene load.
        /// </summary>
        private static bool _walkToggled;
        /// <summary>
        /// Sprint state from the previous frame, used to detect the press edge.
        /// </summary>
        private static bool _lastSprintButtonState;

        private static FieldInfo _gunDataField;
        private static FieldInfo _fireConstraintsField;
        private static FieldInfo _canFireWhileSprintingField;
        private static FieldInfo _gunOwnerField;
        /// <summary>
        /// Boxed enum value named CanPerformDuring, compared with Equals against each gun's boxed
        /// canFireWhileSprinting value.
        /// </summary>
        private static object _canPerformDuringValue;
        /// <summary>
        /// True only when gunData, fireConstraints, canFireWhileSprinting and the enum value were
        /// all resolved.
        /// </summary>
        private static bool _gunReflectionResolved;

        private static ConfigEntry<float> _reSprintDelayMsConfig;

        private static bool _wasFiring;
        /// <summary>
        /// Unscaled time of the last Fire release; it starts at 0, so the delay gate is already
        /// open once unscaledTime exceeds the delay.
        /// </summary>
        private static float _fireStoppedTime;

        private static FileSystemWatcher _configWatcher;
        /// <summary>
        /// Volatile because watcher events arrive on a thread-pool thread while Update reads the
        /// flag on Unity's main thread.
        /// </summary>
        static volatile bool _pendingConfigReload;

        void Awake()
        {
            Logger = base.Logger;
            Logger.LogInfo("AlwaysSprintMod loading...");

            // Accepts 0 to 1000 ms, default 300.
            _reSprintDelayMsConfig = Config.Bind(
                "SprintSuppression",
                "ReSprintDelayMs",
                300f,
                new ConfigDescription(
                    "Delay (ms) after releasing the fire button before sprint resumes.\n" +
                    "Set to 0 for instant re-sprint (v1.3 behavior).",
                    new AcceptableValueRange<float>(0f, 1000f)));
            // Writes the bound entry so the file exists on disk for the watcher and for manual
            // edits.
            Config.Save();

            // The handler only logs; the new delay takes effect because Update reads Value every
            // frame.
            _reSprintDelayMsConfig.SettingChanged += (_, _) =>
            {
                Logger.LogDebug("ReSprintDelayMs config changed — applying immediately.");
            };

            try
            {
                // Watches only this plugin's cfg file in the BepInEx config folder; if creation
                // fails, hot reload is simply unavailable.
                _configWatcher = new FileSystemWatcher(Paths.ConfigPath, "valtafen.alwayssprint.cfg")
                {
                    NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size,
                    EnableRaisingEvents = true
                };
                _configWatcher.Changed += OnConfigFileChanged;
                _configWatcher.Created += OnConfigFileChanged;
                _configWatcher.Renamed += OnConfigFileChanged;
                Logger.LogInfo("Config file watcher started.");
            }
            catch (Exception ex)
            {
                Logger.LogWarning($"Could not start config file watcher: {ex.Message}");
            }

            // Gun reflection is attempted only here; if it fails, CheckCanFireWhileSprinting
            // returns false for every weapon, so firing always suppresses sprint.
            ResolveFields();
            ResolveGunReflection();
            SceneManager.sceneLoaded += OnSceneLoaded;
            Logger.LogInfo("AlwaysSprintMod initialized.");
        }

        /// <summary>
        /// Only sets a flag, because Config.Reload must run on the main thread; several events from
        /// one save collapse into a single reload.
        /// </summary>
        void OnConfigFileChanged(object sender, FileSystemEventArgs e)
        {
            _pendingConfigReload = true;
        }

        /// <summary>
        /// Detaching handlers and disposing stops watcher callbacks once the plugin is gone.
        /// </summary>
        void OnDestroy()
        {
            if (_configWatcher != null)
            {
                _configWatcher.EnableRaisingEvents = false;
                _configWatcher.Changed -= OnConfigFileChanged;
                _configWatcher.Created -= OnConfigFileChanged;
                _configWatcher.Renamed -= OnConfigFileChanged;
                _configWatcher.Dispose();
                _configWatcher = null;
            }
        }

        /// <summary>
        /// Input actions from the old scene may no longer be valid, so they are cleared for
        /// TryHookActions to find again. Toggle and fire state reset so each scene starts
        /// sprinting.
        /// </summary>
        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            _actionHooked = false;
            _sprintAction = null;
            _fireAction = null;
            _walkToggled = false;
            _lastSprintButtonState = false;
            _wasFiring = false;
            _fireStoppedTime = 0f;
        }

        void Update()
        {
            if (_pendingConfigReload)
            {
                // Cleared before reloading, so an event raised during the reload triggers another
                // reload next frame.
                _pendingConfigReload = false;
                try
                {
                    Config.Reload();
                    Logger.LogInfo("Config reloaded from disk.");
                }
                catch (Exception ex)
                {
                    Logger.LogError($"Error reloading config: {ex.Message}");
                }
            }

            if (!_fieldsResolved)
            {
                ResolveFields();
                return;
            }

            if (!_actionHooked)
            {
                // Runs every frame until both actions are found; meanwhile any action already
                // found is used.
                TryHookActions();
            }

            var player = Player.LocalPlayer;
            if (player == null) return;

            // Track walk toggle (press to toggle)
            if (_sprintAction != null)
            {
                bool currentSprintDown = false;
                // If the action throws, it is dropped and this frame writes nothing to the player.
                try { currentSprintDown = _sprintAction.IsPressed(); }
                catch { _sprintAction = null; return; }

                // Rising edge only, so holding Sprint toggles once rather than every frame.
                if (currentSprintDown && !_lastSprintButtonState)
                {
                    _walkToggled = !_walkToggled;
                }
                _lastSprintButtonState = currentSprintDown;
            }

            // A missing Fire action counts as not firing.
            bool isCurrentlyFiring = _fireAction != null && _fireAction.IsPressed();

            // Detect fire button release
            if (!isCurrentlyFiring && _wasFiring)
            {
                // Recorded on the first frame after Fire goes up, using unscaled time so the delay
                // ignores time scale.
                _fireStoppedTime = Time.unscaledTime;
            }

            bool shouldSprint;
            // For example, with a weapon that blocks firing during sprint, holding Fire gives
            // false regardless of the walk toggle.
            if (CheckCanFireWhileSprinting())
            {
                // Weapon allows firing during sprint — sprint rules don't apply
                shouldSprint = !_walkToggled;
            }
            else if (isCurrentlyFiring)
            {
                // Weapon requires sprint to stop firing, and we are firing — suppress
                shouldSprint = false;
            }
            else
            {
                // Weapon requires sprint to stop firing, and NOT firing.
                // Apply ReSprintDelayMs so the player can snap a quick shot.
                float delaySec = _reSprintDelayMsConfig.Value / 1000f;
                // Example: delay 300 ms, Fire released at t=10.0; at t=10.2 elapsed 0.2 < 0.3
                // gives false, at t=10.35 it gives true unless walking. With delay 0 the
                // comparison is never true, so sprint returns at once.
                shouldSprint = !(Time.unscaledTime - _fireStoppedTime < delaySec) && !_walkToggled;
            }

            // Both fields get the same value every frame, each write guarded on its own field.
            if (_isTryingToSprintField != null) _isTryingToSprintField.SetValue(player, shouldSprint);
            if (_wantsToSprintField != null) _wantsToSprintField.SetValue(player, shouldSprint);

            // Saved after the release check so the next frame compares against this frame's state.
            _wasFiring = isCurrentlyFiring;
        }

        /// <summary>
        /// Returns true if the player's equipped weapon explicitly allows firing while sprinting.
        /// Uses reflection on Gun.gunData.fireConstraints.canFireWhileSprinting.
        /// </summary>
        private bool CheckCanFireWhileSprinting()
        {
            // Incomplete reflection means the default fire-suppression rules apply.
            if (!_gunReflectionResolved || _gunDataField == null) return false;

            try
            {
                Player localPlayer = Player.LocalPlayer;
                if (localPlayer == null) return false;

                // Scans every active loaded Gun each call, which is once per frame from Update.
                Gun[] guns = UnityEngine.Object.FindObjectsOfType<Gun>();
                foreach (Gun gun in guns)
                {
                    if (gun == null) continue;
                    if (!gun.Active) continue;

                    // Verify the gun belongs to the local player (if owner field is known)
                    if (_gunOwnerField != null)
                    {
                        Player gunPlayer = _gunOwnerField.GetValue(gun) as Player;
                        // Guns whose owner is null are not skipped and are treated as the local
                        // player's.
                        if (gunPlayer != null && gunPlayer != localPlayer) continue;
                    }

                    object gunData = _gunDataField.GetValue(gun);
                    if (gunData == null) continue;

                    object fireConstraints = _fireConstraintsField.GetValue(gunData);
                    if (fireConstraints == null) continue;

                    object canFireWhileSprinting = _canFireWhileSprintingField.GetValue(fireConstraints);
                    // One qualifying gun is enough to return true.
                    if (canFireWhileSprinting != null && canFireWhileSprinting.Equals(_canPerformDuringValue))
                        return true;
                }
            }
            catch (Exception ex)
            {
                // Any error is logged and treated as false, so sprint follows the fire-suppression
                // rules.
                Logger.LogWarning($"CheckCanFireWhileSprinting error: {ex.Message}");
            }

            return false;
        }

        private void ResolveFields()
        {
            Type playerType = typeof(Player);
            // Finds public or non-public instance fields.
            _isTryingToSprintField = playerType.GetField("isTryingToSprint", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            _wantsToSprintField = playerType.GetField("wantsToSprint", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

            Logger.LogInfo($"AlwaysSprintMod - isTryingToSprint: {_isTryingToSprintField != null}");
            Logger.LogInfo($"AlwaysSprintMod - wantsToSprint: {_wantsToSprintField != null}");

            // Both fields are required; finding only one still counts as unresolved.
            _fieldsResolved = _isTryingToSprintField != null && _wantsToSprintField != null;

            if (_fieldsResolved)
                Logger.LogInfo("AlwaysSprintMod - fields resolved successfully.");
            else
                Logger.LogWarning("AlwaysSprintMod - failed to resolve one or more sprint fields!");
        }

        private void ResolveGunReflection()
        {
            try
            {
                Type gunType = typeof(Gun);

                // Looked up as non-public only.
                _gunDataField = gunType.GetField("gunData", BindingFlags.NonPublic | BindingFlags.Instance);
                if (_gunDataField == null)
                {
                    Logger.LogWarning("AlwaysSprintMod - gunData field not found on Gun.");
                    return;
                }

                Type gunDataType = _gunDataField.FieldType;
                _fireConstraintsField = gunDataType.GetField("fireConstraints", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (_fireConstraintsField == null)
                {
                    Logger.LogWarning("AlwaysSprintMod - fireConstraints field not found on GunData.");
                    return;
                }

                Type fireConstraintsType = _fireConstraintsField.FieldType;
                _canFireWhileSprintingField = fireConstraintsType.GetField("canFireWhileSprinting", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (_canFireWhileSprintingField == null)
                {
                    Logger.LogWarning("AlwaysSprintMod - canFireWhileSprinting field not found on FireConstraints.");
                    return;
                }

                Type enumType = _canFireWhileSprintingField.FieldType;
                if (enumType.IsEnum)
                {
                    // Enum.Parse throws if the name is absent; the outer catch then leaves gun
                    // reflection unresolved.
                    _canPerformDuringValue = Enum.Parse(enumType, "CanPerformDuring");
                }
                else
                {
                    Logger.LogWarning("AlwaysSprintMod - canFireWhileSprinting is not an enum type.");
                    return;
                }

                // Resolve gun→owner field (optional — mod checks all guns if missing)
                _gunOwnerField = gunType.GetField("_owner", BindingFlags.NonPublic | BindingFlags.Instance)
                              ?? gunType.GetField("owner", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                              ?? gunType.GetField("player", BindingFlags.NonPublic | BindingFlags.Instance)
                              ?? gunType.GetField("_player", BindingFlags.NonPublic | BindingFlags.Instance)
                              ?? gunType.GetField("m_Owner", BindingFlags.NonPublic | BindingFlags.Instance);

                // A field of another type would not give a Player, so it is discarded and
                // ownership is not checked.
                if (_gunOwnerField != null && _gunOwnerField.FieldType != typeof(Player))
                {
                    Logger.LogWarning($"AlwaysSprintMod - gun owner field '{_gunOwnerField.Name}' is not Player type (got {_gunOwnerField.FieldType.Name}), will check all guns.");
                    _gunOwnerField = null;
                }

                // Set only after the required chain succeeded; the owner field is optional.
                _gunReflectionResolved = true;
                Logger.LogInfo($"AlwaysSprintMod - gun fire-constraint reflection resolved. Owner field: {(_gunOwnerField != null ? _gunOwnerField.Name : "none (checks all guns)")}");
            }
            catch (Exception ex)
            {
                Logger.LogWarning($"AlwaysSprintMod - error resolving gun reflection: {ex.Message}");
                _gunReflectionResolved = false;
            }
        }

        private void TryHookActions()
        {
            try
            {
                // FindObjectsOfTypeAll also returns assets not placed in the scene; the first map
                // containing each action name wins, in the order returned.
                InputActionAsset[] assets = Resources.FindObjectsOfTypeAll<InputActionAsset>();
                foreach (var asset in assets)
                {
                    foreach (var map in asset.actionMaps)
                    {
                        if (_sprintAction == null)
                        {
                            _sprintAction = map.FindAction("Sprint", throwIfNotFound: false);
                            if (_sprintAction != null)
                            {
                                // Enabled so IsPressed reports state even if its map is disabled.
                                _sprintAction.Enable();
                                Logger.LogInfo($"Hooked Sprint from '{asset.name}/{map.name}'");
                            }
                        }

                        if (_fireAction == null)
                        {
                            _fireAction = map.FindAction("Fire", throwIfNotFound: false);
                            if (_fireAction != null)
                            {
                                _fireAction.Enable();
                                Logger.LogInfo($"Hooked Fire from '{asset.name}/{map.name}'");
                            }
                        }
                    }
                }

                // A partial result is kept, and the search repeats next frame for the missing
                // action.
                if (_sprintAction != null && _fireAction != null)
                    _actionHooked = true;
            }
            catch (Exception ex)
            {
                // An action found before the exception stays set.
                Logger.LogWarning($"Error hooking actions: {ex.Message}");
            }
        }
    }
}
