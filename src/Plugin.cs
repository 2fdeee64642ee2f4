/*
 * Silences portal audio and replaces it with a generated, configurable chime that plays when a
 * portal gains a new live link. Harmony patches on TeleportWorld mute every audio source a portal
 * owns and report each portal's link target to PortalConnections, which decides when the chime
 * plays. A manual postfix on EffectList.Create mutes spawned effects in three cases: when the
 * effect is the current portal's connection effect, when it is created during travel tracked by
 * travelEffectDepth, or when its name looks like a portal sound. Each muted source's earlier mute
 * flag is kept so OnDestroy can restore it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TheSilentZox;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string PluginGuid = "com.solvavik.thesilentzox";
    public const string PluginName = "Silent Zox";
    public const string PluginVersion = "1.0.3";

    /// <summary>
    /// Static handle the patch classes use to reach this plugin; it is set only after the config
    /// and chime exist, and cleared again if patching fails or the plugin is destroyed.
    /// </summary>
    private static Plugin? instance;
    private readonly PortalConnections connections = new();
    /// <summary>
    /// Holds each muted source's mute flag from before its first Mute call; OnDestroy writes these
    /// values back.
    /// </summary>
    private readonly Dictionary<AudioSource, bool> originalMute = new();
    private readonly List<AudioSource> destroyedSources = new();
    private ZDOMan? world;
    private ConfigEntry<float>? chimeVolume;
    private AudioClip? chime;
    private Harmony? harmony;
    private EffectList? portalConnectionEffect;
    /// <summary>
    /// Non-zero while Teleport runs, or while UpdateTeleport runs for the tracked travelling
    /// player; any effect created then has all of its sources muted.
    /// </summary>
    private int travelEffectDepth;
    private Player? travellingPlayer;
    private float nextCleanup;

    private void Awake()
    {
        // In batch mode nothing is bound or patched, so instance stays null and no patch ever
        // dereferences it.
        if (Application.isBatchMode)
        {
            return;
        }

        chimeVolume = Config.Bind(
            "Audio",
            "ConnectionDingVolume",
            1f,
            new ConfigDescription(
                "Volume of the portal connection chime.",
                new AcceptableValueRange<float>(0f, 1f)));
        chime = CreateDing();

        instance = this;
        harmony = new Harmony(PluginGuid);
        try
        {
            // PatchAll applies only the nested classes marked with [HarmonyPatch]; SpawnEffect has
            // no such attribute and is patched by hand below.
            harmony.PatchAll(typeof(Plugin).Assembly);
        }
        catch (Exception exception)
        {
            // Never leave a half-applied muting patch or a globally reachable
            // singleton behind after the plugin has failed to start.
            harmony.UnpatchSelf();
            instance = null;
            Logger.LogError(exception);
            return;
        }

        // The effect returned from EffectList.Create is the portal effect instance.
        // Only source objects that belong to that returned array are muted.
        try
        {
            // When neither Create overload matches, spawned effects are not muted at all; only the
            // portals' own sources and the chime logic stay active.
            var create = SpawnEffect.FindCreate();
            if (create == null)
            {
                Logger.LogWarning("No supported EffectList.Create signature was found. Spawned portal sounds may still play.");
            }
            else
            {
                _ = harmony.Patch(create, postfix: new HarmonyMethod(typeof(SpawnEffect), nameof(SpawnEffect.Postfix)));
                Logger.LogInfo($"Portal sound effect patch active (EffectList.Create, {create.GetParameters().Length} parameters).");
            }
        }
        catch (Exception exception)
        {
            Logger.LogWarning($"Spawned portal sounds could not be patched. Portal ambience muting and link chimes are active. {exception}");
        }

        Logger.LogInfo("Silent Zox by SelmeLor loaded.");
    }

    private void Update()
    {
        // Cleanup runs at most once every 15 seconds of unscaled time, so it keeps running when
        // the game's time scale is zero.
        if (Time.unscaledTime < nextCleanup)
        {
            return;
        }

        nextCleanup = Time.unscaledTime + 15f;
        // Destroyed sources are gathered first and removed afterwards, because removing keys while
        // enumerating the dictionary would throw.
        foreach (var source in originalMute.Keys)
        {
            if (!source)
            {
                destroyedSources.Add(source);
            }
        }
        foreach (var source in destroyedSources)
        {
            _ = originalMute.Remove(source);
        }
        destroyedSources.Clear();
    }

    private void OnDestroy()
    {
        harmony?.UnpatchSelf();
        // The static field is cleared only if it still points at this object, so another live
        // instance is left alone.
        if (ReferenceEquals(instance, this))
        {
            instance = null;
        }
        foreach (var entry in originalMute)
        {
            if (entry.Key)
            {
                entry.Key.mute = entry.Value;
            }
        }
        if (chime)
        {
            Destroy(chime);
        }
    }

    private void Mute(AudioSource source)
    {
        if (!source)
        {
            return;
        }
        // The first recorded flag wins, so a second Mute call cannot store true as the original
        // value.
        if (!originalMute.ContainsKey(source))
        {
            originalMute.Add(source, source.mute);
        }
        source.mute = true;
    }

    private void Observe(TeleportWorld portal, bool loading)
    {
        var zdoMan = ZDOMan.instance;
        if (zdoMan == null)
        {
            return;
        }

        // A different ZDOMan means a new world session whose IDs are unrelated, so all tracked
        // links and the travelling player are reset.
        if (!ReferenceEquals(world, zdoMan))
        {
            world = zdoMan;
            connections.Clear();
            travellingPlayer = null;
        }

        var view = portal.GetComponent<ZNetView>();
        var zdo = view ? view.GetZDO() : null;
        if (zdo == null || zdo.m_uid == ZDOID.None)
        {
            return;
        }

        // A portal linked to itself is treated as unlinked.
        var target = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
        if (target == zdo.m_uid)
        {
            target = ZDOID.None;
        }
        // A target counts as confirmed only if its ZDO is present locally; a target that is set
        // but not yet loaded gives false, and PortalConnections then keeps the earlier confirmed
        // link.
        var linked = target != ZDOID.None && zdoMan.GetZDO(target) != null;

        if (connections.Observe(zdo.m_uid, target, linked, loading))
        {
            PlayConnectionDing(portal);
        }
    }

    private void PlayConnectionDing(TeleportWorld portal)
    {
        // Awake binds chimeVolume before any patch can reach this method; a volume of 0 turns the
        // chime off.
        var volume = chimeVolume!.Value;
        if (!chime || volume <= 0f)
        {
            return;
        }

        // An independent one-shot source gives predictable attenuation for a
        // short full-amplitude bell and keeps replacement audio state local.
        var chimeObject = new GameObject("TheSilentZox_ConnectionDing")
        {
            transform = { position = portal.transform.position }
        };
        var chimeSource = chimeObject.AddComponent<AudioSource>();
        chimeSource.playOnAwake = false;
        chimeSource.clip = chime;
        chimeSource.volume = volume;
        // The chime is fully 3D: full volume within 8 m, fading linearly to silence at 36 m.
        chimeSource.spatialBlend = 1f;
        chimeSource.minDistance = 8f;
        chimeSource.maxDistance = 36f;
        chimeSource.rolloffMode = AudioRolloffMode.Linear;
        chimeSource.dopplerLevel = 0f;
        // Keep the chime on the same bus as the portal's spatial audio.
        var source = portal.GetComponentInChildren<AudioSource>(true);
        if (source)
        {
            chimeSource.outputAudioMixerGroup = source.outputAudioMixerGroup;
        }
        chimeSource.Play();
        // The temporary object is removed 0.25 s after the clip ends (0.42 s plus 0.25 s, about
        // 0.67 s).
        Destroy(chimeObject, chime!.length + 0.25f);
    }

    // A short bell tone with two upper partials. It is generated at runtime
    // so no audio asset has to be shipped.
    private static AudioClip CreateDing()
    {
        const int sampleRate = 44100;
        const int length = 18522; // 420 ms
        var data = new float[length];
        for (var i = 0; i < length; i++)
        {
            float t = i / (float)sampleRate;
            // The tone decays at a rate of 8.5 per second, for example exp(-1.7) ≈ 0.18 at t = 0.2
            // s. It ramps up over the first 1/90 s and down over the last 1/90 s, so it starts and
            // ends at zero with no click.
            float envelope = Mathf.Exp(-8.5f * t) * Mathf.Clamp01(t * 90f) * Mathf.Clamp01((0.42f - t) * 90f);
            float fundamental = Mathf.Sin(2f * Mathf.PI * 880f * t);
            float octave = 0.34f * Mathf.Sin(2f * Mathf.PI * 1320f * t);
            float bell = 0.12f * Mathf.Sin(2f * Mathf.PI * 1760f * t);
            // The partial amplitudes (1 + 0.34 + 0.12 = 1.46) times 0.64 give about 0.93, which
            // keeps samples inside [-1, 1].
            data[i] = (fundamental + octave + bell) * envelope * 0.64f;
        }
        var clip = AudioClip.Create("TheSilentZox_Ding", length, 1, sampleRate, false);
        _ = clip.SetData(data, 0);
        return clip;
    }

    [HarmonyPatch(typeof(TeleportWorld), "Awake")]
    private static class PortalAwake
    {
        private static void Postfix(TeleportWorld __instance)
        {
            // Inactive children are included. Passing loading = true lets PortalConnections record
            // the initial state without chiming.
            foreach (var source in __instance.GetComponentsInChildren<AudioSource>(true))
            {
                instance!.Mute(source);
            }
            instance!.Observe(__instance, true);
        }
    }

    [HarmonyPatch(typeof(TeleportWorld), "UpdatePortal")]
    private static class PortalUpdate
    {
        private static void Prefix(EffectList ___m_connected, out EffectList? __state)
        {
            // The previous value is saved and the portal's connected effect list is published, so
            // the Create postfix can recognise it. The finalizer restores the saved value even if
            // UpdatePortal throws.
            __state = instance!.portalConnectionEffect;
            instance.portalConnectionEffect = ___m_connected;
        }

        /// <summary>
        /// Periodic updates pass loading = false, so a link that changes here can trigger the
        /// chime.
        /// </summary>
        private static void Postfix(TeleportWorld __instance) => instance!.Observe(__instance, false);

        private static void Finalizer(EffectList? __state) => instance!.portalConnectionEffect = __state;
    }

    [HarmonyPatch(typeof(TeleportWorld), "Teleport")]
    private static class StartTravel
    {
        private static void Prefix(Player player, out bool __state)
        {
            // Records whether the player was already teleporting, so the Postfix tracks only a
            // teleport that this call started.
            __state = player && player.IsTeleporting();
            // The Finalizer runs even on an exception, so every increment here is matched by a
            // decrement.
            instance!.travelEffectDepth++;
        }

        private static void Postfix(Player player, bool __state)
        {
            if (!__state && player && player.IsTeleporting())
            {
                instance!.travellingPlayer = player;
            }
        }

        private static void Finalizer() => instance!.travelEffectDepth--;
    }

    [HarmonyPatch(typeof(Player), "UpdateTeleport")]
    private static class FinishTravel
    {
        private static void Prefix(Player __instance, out bool __state)
        {
            // Only the player tracked by StartTravel raises the depth during UpdateTeleport; other
            // players' updates leave it unchanged.
            __state = ReferenceEquals(instance!.travellingPlayer, __instance);
            if (__state)
            {
                instance.travelEffectDepth++;
            }
        }

        private static void Finalizer(Player __instance, bool __state)
        {
            if (!__state)
            {
                return;
            }

            instance!.travelEffectDepth--;
            // Tracking ends once the player's teleport has finished.
            if (!__instance.IsTeleporting())
            {
                instance.travellingPlayer = null;
            }
        }
    }

    private static class SpawnEffect
    {
        /// <summary>
        /// Both lookups require a GameObject[] return type, because Postfix binds __result as a
        /// GameObject[].
        /// </summary>
        internal static MethodInfo? FindCreate()
        {
            // Prefer the overload with a trailing ZDOID, then fall back to the shorter one.
            var create = typeof(EffectList).GetMethod("Create", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, new[]
            {
                typeof(Vector3), typeof(Quaternion), typeof(Transform), typeof(float), typeof(int), typeof(ZDOID)
            }, null);
            if (create?.ReturnType == typeof(GameObject[]))
            {
                return create;
            }
            create = typeof(EffectList).GetMethod("Create", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, new[]
            {
                typeof(Vector3), typeof(Quaternion), typeof(Transform), typeof(float), typeof(int)
            }, null);
            return create?.ReturnType == typeof(GameObject[]) ? create : null;
        }

        // Everything spawned by a portal's connection effect or during travel is muted;
        // otherwise only objects named like portal or teleport sound effects are muted.
        internal static void Postfix(EffectList __instance, GameObject[] __result)
        {
            if (__result == null)
            {
                return;
            }
            // For example, an effect created while travelEffectDepth is 1 is muted whole, whatever
            // the names of its objects.
            var muteAllSources = ReferenceEquals(
                instance!.portalConnectionEffect, __instance) ||
                instance.travelEffectDepth > 0;
            foreach (var gameObject in __result)
            {
                // Destroyed entries are skipped. Unless everything is being muted, an object is
                // handled only if its name passes IsPortalSound.
                if (!gameObject ||
                    (!muteAllSources && !IsPortalSound(gameObject.name)))
                {
                    continue;
                }
                foreach (var source in gameObject.GetComponentsInChildren<AudioSource>(true))
                {
                    instance!.Mute(source);
                }
            }
        }

        private static bool IsPortalSound(string name)
        {
            // Case is ignored: "SFX_Teleport_start" matches, while "vfx_portal" does not, because
            // it lacks the sfx_ prefix.
            return name.StartsWith("sfx_", StringComparison.OrdinalIgnoreCase) &&
                (name.IndexOf("portal", StringComparison.OrdinalIgnoreCase) >= 0 ||
                 name.IndexOf("teleport", StringComparison.OrdinalIgnoreCase) >= 0);
        }
    }
}
