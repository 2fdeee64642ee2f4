// Plays the host's part: loads the plug-in as the loader does, drives the game's portals, then unloads it.
using System;
using System.Linq;
using TheSilentZox;
using UnityEngine;
using UnityEngine.Audio;
using Object = UnityEngine.Object;

// AddComponent runs the plug-in's Awake at once, so it is loaded before any portal or player below
// exists.
var loader = new GameObject("BepInEx_Manager");
_ = loader.AddComponent<Plugin>();

_ = new ZDOMan();
var mixer = new AudioMixerGroup { name = "SFX" };
var first = Host.SpawnPortal("portal_a", new Vector3(0f, 0f, 0f), mixer);
var second = Host.SpawnPortal("portal_b", new Vector3(40f, 0f, 0f), mixer);
Host.PrintSounds("Two portals spawned");

// Sets the connection on both portals' ZDOs, so neither end is linked one way only.
Host.Link(first, second);
// SendMessage calls UpdatePortal on each component of the object that has it; the tests expect one
// chime in all, at the portal updated first.
first.gameObject.SendMessage("UpdatePortal");
second.gameObject.SendMessage("UpdatePortal");
Host.PrintSounds("Portals linked, UpdatePortal on both");

var player = Host.SpawnPlayer(new Vector3(2f, 0f, 0f));
first.Teleport(player);
Host.PrintSounds("Player teleports through portal_a");
player.gameObject.SendMessage("UpdateTeleport");
Host.PrintSounds("Player's UpdateTeleport: arrived");

_ = new EffectList { m_prefabNames = { "sfx_wood_hit", "sfx_portal_hum" } }.Create(new Vector3(5f, 0f, 5f), Quaternion.identity, null, 1f, -1);
Host.PrintSounds("Unrelated effect spawned");

// Sixteen seconds passes the fifteen-second sweep interval the tests check, and the chime's
// delayed destroy, due about 0.67 s after it was made, runs inside Advance.
Time.Advance(16f);
loader.SendMessage("Update");
Host.PrintSounds("16 s later, loader's Update");

// Destroying the loader destroys the Plugin component and calls its OnDestroy, which the tests
// show restoring each source's earlier mute state.
Object.Destroy(loader);
Console.WriteLine("Plug-in unloaded.");
Host.PrintSounds("After unloading");

// The game's side, as the example drives it; the tests drive the game the same way.
public static class Host
{
    // Built as the game does: its view, a playing ambience, an inactive muted child, then the portal.
    public static TeleportWorld SpawnPortal(string name, Vector3 position, AudioMixerGroup mixer)
    {
        var portal = new GameObject(name) { transform = { position = position } };
        _ = portal.AddComponent<ZNetView>();
        var ambience = new GameObject("portal_ambience") { transform = { position = position, parent = portal.transform } };
        var source = ambience.AddComponent<AudioSource>();
        source.outputAudioMixerGroup = mixer;
        source.Play();
        var sparks = new GameObject("portal_sparks") { transform = { position = position, parent = portal.transform } };
        sparks.AddComponent<AudioSource>().mute = true;
        // Never played and inactive, so PrintSounds never lists it; it shows whether unloading
        // leaves an already muted source muted.
        sparks.SetActive(false);
        // AddComponent runs Awake at once, so TeleportWorld is added last, after its view and both
        // child sources exist.
        var teleport = portal.AddComponent<TeleportWorld>();
        teleport.m_connected.m_prefabNames.AddRange(new[] { "sfx_portal_connected", "vfx_portal_connected" });
        return teleport;
    }

    public static void Link(Component first, Component second)
    {
        var from = first.GetComponent<ZNetView>().GetZDO()!;
        var to = second.GetComponent<ZNetView>().GetZDO()!;
        from.SetConnection(ZDOExtraData.ConnectionType.Portal, to.m_uid);
        to.SetConnection(ZDOExtraData.ConnectionType.Portal, from.m_uid);
    }

    public static Player SpawnPlayer(Vector3 position)
    {
        var player = new GameObject("Player") { transform = { position = position } }.AddComponent<Player>();
        player.m_teleportEffect.m_prefabNames.Add("vfx_travel");
        return player;
    }

    public static void PrintSounds(string step)
    {
        Console.WriteLine($"{step}:");
        foreach (var source in Object.FindObjectsOfType<AudioSource>().Where(source => source.isPlaying))
        {
            var state = source.mute ? "muted" : $"audible at volume {source.volume:0.##}";
            // The implicit bool test leaves out the suffix for a missing or destroyed group.
            var group = source.outputAudioMixerGroup ? $" on {source.outputAudioMixerGroup!.name}" : "";
            Console.WriteLine($"  {source.name,-28} at {source.transform.position}: {state}{group}");
        }
    }
}
