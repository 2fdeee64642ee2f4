// Stands in for the game's own classes that the plug-in reads and patches: world objects, portals, players and effects.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public readonly record struct ZDOID(long Id)
{
    public static readonly ZDOID None = default;
}

public static class ZDOExtraData
{
    public enum ConnectionType
    {
        Portal,
    }
}

// One networked world object, with its links to others.
public sealed class ZDO
{
    private readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> connections = new();
    public ZDOID m_uid;
    public Vector3 m_position;

    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) => connections.GetValueOrDefault(type);

    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target) => connections[type] = target;
}

// One world session's objects; the newest session is the instance.
public sealed class ZDOMan
{
    private readonly Dictionary<ZDOID, ZDO> zdos = new();

    public ZDOMan() => instance = this;

    public static ZDOMan? instance { get; private set; }

    public ZDO CreateNewZDO(Vector3 position)
    {
        var zdo = new ZDO { m_uid = new ZDOID(zdos.Count + 1), m_position = position };
        zdos.Add(zdo.m_uid, zdo);
        return zdo;
    }

    public ZDO? GetZDO(ZDOID id) => zdos.GetValueOrDefault(id);
}

public sealed class ZNetView : MonoBehaviour
{
    private ZDO? zdo;

    private void Awake() => zdo = ZDOMan.instance?.CreateNewZDO(transform.position);

    public ZDO? GetZDO() => zdo;
}

// Effect prefabs, by name, spawned together.
public sealed class EffectList
{
    public List<string> m_prefabNames = new();

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform? baseParent = null, float scale = 1f, int variant = -1) =>
        m_prefabNames.Select(prefabName =>
        {
            var effect = new GameObject(prefabName) { transform = { position = basePos, rotation = baseRot, parent = baseParent } };
            effect.AddComponent<AudioSource>().Play();
            return effect;
        }).ToArray();
}

public sealed class TeleportWorld : MonoBehaviour
{
    public EffectList m_connected = new();
    private ZNetView? nview;
    private bool connected;

    private void Awake() => nview = GetComponent<ZNetView>();

    // The game calls this over and over; the connection effect plays when the target appears.
    private void UpdatePortal()
    {
        var wasConnected = connected;
        connected = Target() != null;
        if (connected && !wasConnected)
        {
            _ = m_connected.Create(transform.position, transform.rotation, transform, 1f, -1);
        }
    }

    public void Teleport(Player player)
    {
        if (Target() is { } target)
        {
            _ = player.TeleportTo(target.m_position);
        }
    }

    private ZDO? Target() =>
        nview?.GetZDO() is { } zdo ? ZDOMan.instance?.GetZDO(zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal)) : null;
}

public sealed class Player : MonoBehaviour
{
    public EffectList m_teleportEffect = new();
    private bool teleporting;
    private Vector3 destination;

    public bool IsTeleporting() => teleporting;

    public bool TeleportTo(Vector3 position)
    {
        if (teleporting)
        {
            return false;
        }
        teleporting = true;
        destination = position;
        _ = m_teleportEffect.Create(transform.position, transform.rotation, null, 1f, -1);
        return true;
    }

    // The game calls this every frame; a teleport under way ends here, at its destination.
    private void UpdateTeleport()
    {
        if (!teleporting)
        {
            return;
        }
        teleporting = false;
        transform.position = destination;
        _ = m_teleportEffect.Create(transform.position, transform.rotation, null, 1f, -1);
    }
}
