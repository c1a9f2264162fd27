// Stand-in for the game's world (ZDOMan, ZDO, ZNetView, Player, TeleportWorld, TextInput, ZInput),
// not the game's code: portals that hold tags and connect in pairs, the tag prompt, the gamepad,
// and GameWorld, which starts and leaves a world as the game does, for the example and the tests.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ZDOMan
{
    public static ZDOMan instance;

    private static readonly System.Random Sessions = new System.Random();
    private static long s_sessionId;
    private readonly List<ZDO> _portals = new List<ZDO>();

    /// <summary>Each start of the network is a new session with a new id.</summary>
    public ZDOMan() => s_sessionId = Sessions.Next(1000, int.MaxValue);

    public static long GetSessionID() => s_sessionId;
    public List<ZDO> GetPortalList() => new List<ZDO>(_portals);
    public ZDO GetZDO(ZDOID id) => _portals.Find(z => z.m_uid.Equals(id));

    internal ZDO CreatePortal(Vector3 position, string tag)
    {
        // A portal keeps its id from one session of the world to the next.
        var zdo = new ZDO { m_uid = new ZDOID(ZNet.WorldUid, (uint)_portals.Count + 1), m_position = position };
        zdo.Set(ZDOVars.s_tag, tag);
        _portals.Add(zdo);
        return zdo;
    }

    /// <summary>A tag that exactly two portals hold connects them; every other portal is unconnected.</summary>
    internal void ConnectPortals()
    {
        foreach (var zdo in _portals)
        {
            var pair = _portals.FindAll(z => z.GetString(ZDOVars.s_tag, "") == zdo.GetString(ZDOVars.s_tag, ""));
            zdo.m_portal = pair.Count == 2 ? pair[pair[0] == zdo ? 1 : 0].m_uid : ZDOID.None;
        }
    }
}

public class ZDO
{
    public ZDOID m_uid;
    internal Vector3 m_position;
    internal ZDOID m_portal;
    private readonly Dictionary<int, string> _strings = new Dictionary<int, string>();

    public Vector3 GetPosition() => m_position;
    public string GetString(int hash, string defaultValue = "") => _strings.TryGetValue(hash, out var s) ? s : defaultValue;
    public void Set(int hash, string value) => _strings[hash] = value;
    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) => m_portal;
}

public struct ZDOID
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }
    public bool IsNone() => UserID == 0L && ID == 0u;
}

public static class ZDOVars
{
    public static readonly int s_tag = 0x74616700;
}

public static class ZDOExtraData
{
    public enum ConnectionType { Portal }
}

public class ZNetView : MonoBehaviour
{
    internal ZDO m_zdo;

    public ZDO GetZDO() => m_zdo;
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    internal long m_playerId;

    public long GetPlayerID() => m_playerId;
}

/// <summary>What the tag prompt hands its text to.</summary>
public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

public class TeleportWorld : MonoBehaviour, TextReceiver
{
    public ZNetView m_nview;
    private float _updatedAt;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>The game updates each portal twice a second.</summary>
    private void Update()
    {
        if (Time.unscaledTime - _updatedAt < 0.5f) { return; }
        _updatedAt = Time.unscaledTime;
        UpdatePortal();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePortal() { }

    /// <summary>Interacting with a portal opens the tag prompt for it.</summary>
    public bool Interact()
    {
        TextInput.instance.RequestText(this, "Portal tag", 10);
        return true;
    }

    public string GetText() => m_nview.GetZDO().GetString(ZDOVars.s_tag, "");

    public void SetText(string text)
    {
        m_nview.GetZDO().Set(ZDOVars.s_tag, text);
        ZDOMan.instance.ConnectPortals();
    }
}

/// <summary>The tag prompt: a panel under an overlay canvas with a frame, a topic and an input field.</summary>
public class TextInput : MonoBehaviour
{
    public static TextInput instance;

    public GameObject m_panel;
    public TMP_Text m_topic;
    public TMP_InputField m_inputField;
    public TextReceiver m_queuedSign;

    private void Awake() => instance = this;
    private void OnDestroy() => instance = null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_topic.text = topic;
        m_inputField.text = sign.GetText();
        m_panel.SetActive(true);
    }

    /// <summary>Hands the field's text to the sign and hides the prompt.</summary>
    public void OnEnter()
    {
        m_queuedSign?.SetText(m_inputField.text);
        m_queuedSign = null;
        m_panel.SetActive(false);
    }
}

/// <summary>The gamepad, which the host works: a pressed button is down for the next frame.</summary>
public static class ZInput
{
    public static bool GamepadActive;
    private static readonly Dictionary<string, int> Pressed = new Dictionary<string, int>();

    public static bool IsGamepadActive() => GamepadActive;
    public static bool GetButtonDown(string name) => Pressed.TryGetValue(name, out var frame) && frame == Time.frameCount;
    public static void Press(string name) => Pressed[name] = Time.frameCount;
}

public static class StringExtensionMethods
{
    public static string RemoveRichTextTags(this string text) => Regex.Replace(text, "<[^>]*>", "");
}

/// <summary>Starts and leaves a world as the game does: the network, the portals, the player and the prompt.</summary>
public static class GameWorld
{
    /// <summary>The server's peer id on a client.</summary>
    public const long ServerUid = 1L;
    public static readonly List<TeleportWorld> Portals = new List<TeleportWorld>();
    private static GameObject _hud;

    /// <summary>
    /// The player stands at the first portal. On a client the server is the peer ServerUid, whose
    /// far end is serverEnd (none given: a server without the mod).
    /// </summary>
    public static void Start(bool server, string world, long worldUid, long playerId,
        IEnumerable<(float X, float Z, string Tag)> portals, ZRpc serverEnd = null)
    {
        BuildPrompt();
        ZNet.StartAsServer = server;
        ZNet.WorldName = world;
        ZNet.WorldUid = worldUid;
        new GameObject("ZNet").AddComponent<ZNet>();
        foreach (var p in portals)
        {
            var go = new GameObject("Portal " + p.Tag);
            go.transform.position = new Vector3(p.X, 0f, p.Z);
            go.AddComponent<ZNetView>().m_zdo = ZDOMan.instance.CreatePortal(go.transform.position, p.Tag);
            Portals.Add(go.AddComponent<TeleportWorld>());
        }
        ZDOMan.instance.ConnectPortals();
        Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
        Player.m_localPlayer.m_playerId = playerId;
        Player.m_localPlayer.transform.position = Portals.Count > 0 ? Portals[0].transform.position : Vector3.zero;
        if (!server) { Connect(ServerUid, serverEnd ?? new ZRpc(), Vector3.zero); }
    }

    /// <summary>A peer connecting, its far end played by the caller; refPos is where the server places it.</summary>
    public static ZNetPeer Connect(long uid, ZRpc farEnd, Vector3 refPos)
    {
        var peer = new ZNetPeer { m_uid = uid, m_rpc = new ZRpc { Remote = farEnd }, m_refPos = refPos };
        farEnd.Remote = peer.m_rpc;
        ZNet.instance.OnNewConnection(peer);
        return peer;
    }

    /// <summary>Disconnects every peer, then takes the world down.</summary>
    public static void Leave()
    {
        var znet = ZNet.instance;
        if (znet != null)
        {
            foreach (var peer in znet.m_peers.ToArray()) { znet.Disconnect(peer); }
            UnityEngine.Object.Destroy(znet.gameObject);
        }
        foreach (var portal in Portals) { UnityEngine.Object.Destroy(portal.gameObject); }
        Portals.Clear();
        if (Player.m_localPlayer != null) { UnityEngine.Object.Destroy(Player.m_localPlayer.gameObject); }
        Player.m_localPlayer = null;
        if (_hud != null) { UnityEngine.Object.Destroy(_hud); }
    }

    private static void BuildPrompt()
    {
        _hud = new GameObject("Hud", typeof(RectTransform));
        _hud.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        var input = _hud.AddComponent<TextInput>();
        input.m_panel = Child(_hud.transform, "Panel", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero).gameObject;
        var frame = Child(input.m_panel.transform, "Frame", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(600f, 220f));
        frame.gameObject.AddComponent<Image>();
        var top = new Vector2(0.5f, 1f);
        input.m_topic = Child(frame, "Topic", top, top, new Vector2(0f, -40f), new Vector2(560f, 40f)).gameObject.AddComponent<TextMeshProUGUI>();
        input.m_inputField = Child(frame, "Input", top, top, new Vector2(0f, -120f), new Vector2(560f, 50f)).gameObject.AddComponent<TMP_InputField>();
        input.m_panel.SetActive(false);
    }

    private static RectTransform Child(Transform parent, string name, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Vector2 size)
    {
        var rt = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        rt.SetParent(parent, false);
        rt.anchorMin = anchorMin;
        rt.anchorMax = anchorMax;
        rt.anchoredPosition = position;
        rt.sizeDelta = size;
        return rt;
    }
}
