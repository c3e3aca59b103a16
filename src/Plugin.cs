/*
 * Plugin entry point: on load it binds every user setting, builds a clamped Settings snapshot,
 * installs the Harmony patches and resets grapple state whenever a scene unloads. Operational
 * becomes true only if all of that finishes; any exception removes the patches already applied and
 * leaves the flag false. Each config edit rebuilds the snapshot, so Cached always reflects the
 * latest values. Fault can switch the mod off once at runtime, while OnDestroy undoes the
 * subscriptions and patches and clears the grapple state and dot.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GrappleMomentum;

[BepInPlugin(Id, Name, "0.3.2")]
public sealed class Plugin : BaseUnityPlugin
{
    internal const string Id = "telnovan.GrappleMomentum";
    internal const string Name = "GrappleMomentum";
    /// <summary>
    /// Holds default field values until the first RefreshSettings call in Awake, and is replaced as
    /// a whole struct on each refresh rather than edited field by field.
    /// </summary>
    internal static Settings Cached;
    private static ManualLogSource _log;
    private Harmony _harmony;
    private ConfigEntry<bool> _enabled, _debug;
    private ConfigEntry<float> _stamina, _fallGrace, _cooldown, _jumpWindow;
    private ConfigEntry<float> _jumpMultiplier;
    private ConfigEntry<float> _maxSpeed, _initialImpulse, _groundLift, _pullDelay;
    private ConfigEntry<float> _rampSeconds, _pullAcceleration, _pullSpeed;
    private ConfigEntry<float> _swingPull, _airAcceleration;
    private ConfigEntry<KeyCode> _offhandKey;
    /// <summary>
    /// Becomes true only at the end of a successful Awake; setup failure, Fault and OnDestroy each
    /// set it back to false.
    /// </summary>
    internal static bool Operational { get; private set; }

    private void Awake()
    {
        _log = Logger;
        try
        {
            _enabled = Config.Bind("General", "Enabled", true, "Master toggle. Off restores vanilla behaviour.");
            _maxSpeed = Config.Bind("Inertia", "MaxSpeed", 50f, new ConfigDescription("Maximum commanded speed (m/s) while attached or preserving inertia.", new AcceptableValueRange<float>(1f, 150f)));
            _initialImpulse = BindFloat("Pull", "InitialImpulse", 8f, 0f, 30f, "Added speed toward anchor on attachment (m/s).");
            _groundLift = BindFloat("Pull", "GroundLift", 1.5f, 0f, 5f, "Minimum upward takeoff speed on ground attachment (m/s).");
            _pullDelay = BindFloat("Pull", "DelaySeconds", 0.2f, 0f, 1f, "Delay between initial impulse and continuous acceleration. Not a bonus-jump window.");
            _rampSeconds = BindFloat("Pull", "RampSeconds", 1.5f, 0.05f, 5f, "Time to ramp from initial pull speed to TargetSpeed.");
            _pullAcceleration = BindFloat("Pull", "Acceleration", 25f, 1f, 100f, "Acceleration toward anchor (m/s squared), added to current velocity.");
            _pullSpeed = BindFloat("Pull", "TargetSpeed", 24f, 1f, 80f, "Final target inward speed; higher existing momentum is not overwritten.");
            _swingPull = BindFloat("Pull", "SwingPullFactor", 0.15f, 0f, 1f, "Fraction of inward pull target when looking away from the anchor to swing.");
            // The upper bound equals the default of 0.5, so this setting can only shorten the jump
            // window, never lengthen it.
            _jumpWindow = BindFloat("Pull", "JumpWindowSeconds", 0.5f, 0.05f, 0.5f, "After a ground attachment, time during which jump is still accepted (tip glows gold meanwhile).");
            _jumpMultiplier = BindFloat("Pull", "JumpMultiplier", 1.5f, 1f, 3f, "Jump velocity multiplier for the grapple jump (Apex grapple_jumpFrac). 1 = vanilla jump.");
            _airAcceleration = BindFloat("Control", "AirAcceleration", 6f, 0f, 25f, "Directional air acceleration (m/s squared), tangent to rope while attached.");
            _stamina = BindFloat("General", "StaminaPerShot", 5f, 0f, 30f, "Exact cost per grappling-hook shot. Normal jump costs remain vanilla.");
            _fallGrace = BindFloat("Inertia", "FallGraceSeconds", 0f, 0f, 10f, "Optional fall-damage immunity after release, until landing/reset. Zero preserves vanilla protection only.");
            _cooldown = BindFloat("General", "CooldownSeconds", 0.2f, 0f, 5f, "Seconds from a hook shot until the next one is ready. Replaces the vanilla reload, also while attached.");
            _offhandKey = Config.Bind("Offhand", "Key", KeyCode.Mouse4, "Fires the grappling hook carried in the inventory without equipping it. Mouse4 = back side button, Mouse3 = forward side button, None = off.");
            _debug = Config.Bind("Diagnostics", "DebugTransitions", false, "Log state changes (at most 4 per second).");
            // The handler is attached and Cached filled before any patch is installed, so the
            // snapshot exists by the time patches are applied.
            Config.SettingChanged += OnSettingChanged;
            RefreshSettings();
            // The Harmony instance is stored before Install runs so the catch block can remove
            // whatever patches Install had already applied before it threw.
            _harmony = new Harmony(Id);
            Patches.Install(_harmony, Logger);
            SceneManager.sceneUnloaded += OnSceneUnloaded;
            // Set last, so a throw anywhere above leaves the mod non-operational.
            Operational = true;
            Logger.LogInfo("[GrappleMomentum] 0.3.2 loaded. Fixed-step pull, swing and grapple jump; reference assembly Valheim 1.0.16.");
        }
        catch (Exception error)
        {
            Operational = false;
            // The null check covers failures during binding, which happen before the Harmony
            // instance exists.
            _harmony?.UnpatchSelf();
            Logger.LogError("[GrappleMomentum] Disabled: target validation or patch installation failed; all own patches removed. " + error);
        }
    }

    private void OnSettingChanged(object sender, SettingChangedEventArgs args) { RefreshSettings(); }
    private ConfigEntry<float> BindFloat(string section, string key, float value, float min, float max, string description)
    {
        return Config.Bind(section, key, value, new ConfigDescription(description, new AcceptableValueRange<float>(min, max)));
    }
    /// <summary>
    /// Each float is clamped again with the same bounds and defaults as its binding, so values
    /// edited outside the configuration range check still end up in range.
    /// </summary>
    private void RefreshSettings()
    {
        Cached = new Settings
        {
            Enabled = _enabled.Value,
            Debug = _debug.Value,
            MaxSpeed = ValidRange(_maxSpeed.Value, 1f, 150f, 50f),
            InitialImpulse = ValidRange(_initialImpulse.Value, 0f, 30f, 8f),
            GroundLift = ValidRange(_groundLift.Value, 0f, 5f, 1.5f),
            PullDelay = ValidRange(_pullDelay.Value, 0f, 1f, 0.2f),
            RampSeconds = ValidRange(_rampSeconds.Value, 0.05f, 5f, 1.5f),
            PullAcceleration = ValidRange(_pullAcceleration.Value, 1f, 100f, 25f),
            PullSpeed = ValidRange(_pullSpeed.Value, 1f, 80f, 24f),
            SwingPull = ValidRange(_swingPull.Value, 0f, 1f, 0.15f),
            AirAcceleration = ValidRange(_airAcceleration.Value, 0f, 25f, 6f),
            Stamina = ValidRange(_stamina.Value, 0f, 30f, 5f),
            FallGrace = ValidRange(_fallGrace.Value, 0f, 10f, 0f),
            Cooldown = ValidRange(_cooldown.Value, 0f, 5f, 0.2f),
            JumpWindow = ValidRange(_jumpWindow.Value, 0.05f, 0.5f, 0.5f),
            JumpMultiplier = ValidRange(_jumpMultiplier.Value, 1f, 3f, 1.5f),
            OffhandKey = _offhandKey.Value
        };
    }
    private static float ValidRange(float value, float min, float max, float fallback)
    {
        // Values rejected by IsFinite take the fallback; all others are clamped to the range, so a
        // MaxSpeed of 200 becomes 150 and a RampSeconds of 0.01 becomes 0.05.
        return GrappleController.IsFinite(value) ? Math.Max(min, Math.Min(max, value)) : fallback;
    }

    /// <summary>
    /// Unloading any scene, not only the active one, resets the grapple state with the Scene
    /// reason.
    /// </summary>
    private static void OnSceneUnloaded(Scene scene) { GrappleController.Reset(GrappleController.Reason.Scene); }
    /// <summary>
    /// Operational is cleared before the reset and unpatching; the dot is destroyed last, after the
    /// grapple state has been reset.
    /// </summary>
    private void OnDestroy()
    {
        Operational = false;
        Config.SettingChanged -= OnSettingChanged;
        SceneManager.sceneUnloaded -= OnSceneUnloaded;
        GrappleController.Reset(GrappleController.Reason.Disabled);
        _harmony?.UnpatchSelf();
        GrappleController.DestroyDot();
    }
    /// <summary>
    /// The Operational guard makes this run at most once; later faults return without logging. The
    /// patches stay installed, so only the flag and the grapple state change.
    /// </summary>
    internal static void Fault(Exception error)
    {
        if (!Operational) return;
        Operational = false;
        GrappleController.Reset(GrappleController.Reason.Fault);
        _log?.LogError("[GrappleMomentum] Disabled after a runtime failure; vanilla callbacks remain enabled. " + error);
    }
    /// <summary>
    /// Only logs; unlike Fault it leaves Operational and the grapple state unchanged.
    /// </summary>
    internal static void NumericFault() { _log?.LogError("[GrappleMomentum] Non-finite velocity detected: no velocity written; state reset."); }
    internal static void LogInfo(string message) { _log?.LogInfo(message); }

    /// <summary>
    /// Plain value type copied out of the config entries; its floats have already passed through
    /// ValidRange, while Enabled, Debug and OffhandKey are copied unchanged.
    /// </summary>
    internal struct Settings
    {
        internal bool Enabled;
        internal bool Debug;
        internal float MaxSpeed;
        internal float InitialImpulse;
        internal float GroundLift;
        internal float PullDelay;
        internal float RampSeconds;
        internal float PullAcceleration;
        internal float PullSpeed;
        internal float SwingPull;
        internal float AirAcceleration;
        internal float Stamina;
        internal float FallGrace;
        internal float Cooldown;
        internal float JumpWindow;
        internal float JumpMultiplier;
        internal KeyCode OffhandKey;
    }
}
