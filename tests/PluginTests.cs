/*
 * Loads the plug-in onto a fresh loader object for each test, builds portals and players through
 * Host, makes the engine's per-frame calls with SendMessage and Time.Advance, and checks the mute
 * state, volume and lifetime of the sources that result. Spawned compares the live sources before
 * and after an action, so each assertion sees only the sources that action created, in creation
 * order. Dispose destroys the loader after every test, which unloads the plug-in before the next
 * test loads it. Time.unscaledTime is never reset, so tests only advance it by relative amounts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using TheSilentZox;
using UnityEngine;
using UnityEngine.Audio;
using Xunit;
using Object = UnityEngine.Object;

// The patches and the plug-in's instance are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

public sealed class PluginTests : IDisposable
{
    /// <summary>
    /// The same path BaseUnityPlugin builds for this plug-in, relative to the working directory.
    /// </summary>
    private static readonly string ConfigPath = Path.Combine("BepInEx", "config", Plugin.PluginGuid + ".cfg");
    private readonly AudioMixerGroup mixer = new() { name = "SFX" };
    private GameObject? loader;

    // Writes the config file (or removes it), starts a world and loads the plug-in as the loader does.
    private Plugin Load(string? volume = null)
    {
        _ = Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        // Deleted every time, so without a volume Bind finds no setting and writes the default.
        File.Delete(ConfigPath);
        if (volume != null)
        {
            // Only the key under [Audio]; the stub parses its text with the invariant culture, so
            // "0.5" is a half on any machine.
            File.WriteAllText(ConfigPath, $"[Audio]\nConnectionDingVolume = {volume}\n");
        }
        _ = new ZDOMan();
        loader = new GameObject("BepInEx_Manager");
        return loader.AddComponent<Plugin>();
    }

    public void Dispose() => Object.Destroy(loader);

    private static AudioSource[] Spawned(Action action)
    {
        var before = Object.FindObjectsOfType<AudioSource>();
        action();
        // Except compares by reference; the live list keeps creation order, so index 0 is the
        // first source the action made.
        return Object.FindObjectsOfType<AudioSource>().Except(before).ToArray();
    }

    private static bool[] MutesOf(Action action) => Spawned(action).Select(source => source.mute).ToArray();

    private static AudioSource[] Chimes(Action action) =>
        Spawned(action).Where(source => source.name == "TheSilentZox_ConnectionDing").ToArray();

    private static void UpdatePortals(params TeleportWorld[] portals)
    {
        foreach (var portal in portals)
        {
            portal.gameObject.SendMessage("UpdatePortal");
        }
    }

    [Fact]
    public void LoadingBindsTheVolumeAndMutesEverySourceOfAPortalSpawnedAfterwards()
    {
        _ = Load();

        var config = File.ReadAllText(ConfigPath);
        // [^\[]* keeps the key inside the [Audio] section, before any later header; line endings
        // are normalised because WriteAllLines uses the platform's.
        Assert.Matches(@"\[Audio\][^\[]*\nConnectionDingVolume = 1\n", config.ReplaceLineEndings("\n"));
        // includeInactive is true so the inactive sparks source is counted too; children come in
        // the order added, ambience first.
        var sources = Host.SpawnPortal("portal", new Vector3(), mixer).GetComponentsInChildren<AudioSource>(true);
        Assert.Equal(new[] { true, true }, sources.Select(source => source.mute));
    }

    [Fact]
    public void UnloadingUnpatchesAndRestoresEachSourceToItsEarlierMuteState()
    {
        _ = Load();
        var sources = Host.SpawnPortal("portal", new Vector3(), mixer).GetComponentsInChildren<AudioSource>(true);

        Object.Destroy(loader);

        // The ambience plays again; the inactive child was muted before the portal spawned.
        Assert.Equal(new[] { false, true }, sources.Select(source => source.mute));
        var later = Host.SpawnPortal("later", new Vector3(), mixer).GetComponentsInChildren<AudioSource>();
        // Without includeInactive only the later portal's ambience is found, and it stays unmuted.
        Assert.False(Assert.Single(later).mute);
    }

    [Fact]
    public void ConnectionAndTravelEffectsAreMutedWhateverTheirNamesOtherEffectsOnlyByName()
    {
        _ = Load();
        var first = Host.SpawnPortal("portal_a", new Vector3(), mixer);
        var second = Host.SpawnPortal("portal_b", new Vector3(40f, 0f, 0f), mixer);
        Host.Link(first, second);
        var traveller = Host.SpawnPlayer(new Vector3());
        var other = Host.SpawnPlayer(new Vector3());

        // The two connection effects are muted; the chime that follows them is not.
        Assert.Equal(new[] { true, true, false }, MutesOf(() => UpdatePortals(first)));
        Assert.Equal(new[] { true }, MutesOf(() => first.Teleport(traveller)));
        // Teleporting without a portal leaves the other player's travel effects audible, on
        // departure and on arrival.
        Assert.Equal(new[] { false }, MutesOf(() => other.TeleportTo(new Vector3())));
        Assert.Equal(new[] { false }, MutesOf(() => other.gameObject.SendMessage("UpdateTeleport")));
        Assert.Equal(new[] { true }, MutesOf(() => traveller.gameObject.SendMessage("UpdateTeleport")));
        // Travel muting ends with the teleport that started in the portal.
        _ = traveller.TeleportTo(new Vector3());
        Assert.Equal(new[] { false }, MutesOf(() => traveller.gameObject.SendMessage("UpdateTeleport")));
        var unrelated = new EffectList { m_prefabNames = { "sfx_wood_hit", "vfx_portal_glow", "sfx_portal_hum" } };
        // Not a connection or travel effect, so only the names decide: of these three, only the
        // last is expected muted.
        Assert.Equal(new[] { false, false, true }, MutesOf(() => unrelated.Create(new Vector3(), Quaternion.identity, null, 1f, -1)));
    }

    [Fact]
    public void UpdateSweepsDestroyedSourcesFromTheRecordAtMostEveryFifteenSeconds()
    {
        var plugin = Load();
        // Reads the private originalMute map by reflection; renaming that field breaks this test.
        var record = (Dictionary<AudioSource, bool>)typeof(Plugin)
            .GetField("originalMute", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(plugin)!;
        var source = Host.SpawnPortal("portal", new Vector3(), mixer).GetComponentInChildren<AudioSource>();
        loader!.SendMessage("Update");
        Object.Destroy(source.gameObject);

        // With the first Update at time t, the Update at t + 14 keeps the destroyed source's entry
        // and the one at t + 15.5 removes it.
        Time.Advance(14f);
        loader.SendMessage("Update");
        Assert.Contains(source, record.Keys);

        Time.Advance(1.5f);
        loader.SendMessage("Update");
        Assert.DoesNotContain(source, record.Keys);
    }

    [Fact]
    public void ANewLinkChimesOnceAtTheFirstPortalAtTheConfiguredVolume()
    {
        _ = Load("0.5");
        var first = Host.SpawnPortal("portal_a", new Vector3(), mixer);
        var second = Host.SpawnPortal("portal_b", new Vector3(40f, 0f, 0f), mixer);
        Host.Link(first, second);

        var chime = Assert.Single(Chimes(() => UpdatePortals(first, second)));
        // Updating both again gives nothing, so a link chimes once, not once per update or per
        // end.
        Assert.Empty(Chimes(() => UpdatePortals(first, second)));

        Assert.True(chime.isPlaying && !chime.mute);
        Assert.Equal((first.transform.position, 0.5f, mixer), (chime.transform.position, chime.volume, chime.outputAudioMixerGroup));
        // The 0.42 s clip and a 0.25 s margin, then the chime is destroyed.
        Time.Advance(0.6f);
        Assert.True(chime);
        // 0.42 + 0.25 = 0.67 s, so the chime is alive at 0.6 and gone at 0.7, once Advance runs
        // its delayed destroy.
        Time.Advance(0.1f);
        Assert.False(chime);
    }

    [Fact]
    public void NoChimeForPortalsLoadedLinkedForAnAbsentTargetOrAtVolumeZero()
    {
        _ = Load();
        // The views are linked before TeleportWorld is added, so these portals load already linked
        // and have no child sources.
        var views = new[] { new GameObject("portal_a"), new GameObject("portal_b") }.Select(portal => portal.AddComponent<ZNetView>()).ToArray();
        Host.Link(views[0], views[1]);
        var loaded = views.Select(view => view.gameObject.AddComponent<TeleportWorld>()).ToArray();
        Assert.Empty(Chimes(() => UpdatePortals(loaded)));

        var lonely = Host.SpawnPortal("portal_c", new Vector3(), mixer);
        lonely.GetComponent<ZNetView>().GetZDO()!.SetConnection(ZDOExtraData.ConnectionType.Portal, new ZDOID(999));
        Assert.Empty(Chimes(() => UpdatePortals(lonely)));

        Object.Destroy(loader);
        _ = Load("0");
        var first = Host.SpawnPortal("portal_d", new Vector3(), mixer);
        var second = Host.SpawnPortal("portal_e", new Vector3(), mixer);
        Host.Link(first, second);
        Assert.Empty(Chimes(() => UpdatePortals(first, second)));
    }
}
