// Stand-in for the game's world: players, containers, building pieces, wards, ships, carts, effects
// and sounds. Only what the plug-in and the host use; nothing is drawn or heard.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Audio;

public class Character : MonoBehaviour
{
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;
}

public class Humanoid : Character
{
    /// <summary>What was dropped into the world, for the host to show.</summary>
    public static readonly List<ItemDrop.ItemData> Dropped = new List<ItemDrop.ItemData>();
    public EffectList m_pickupEffects = new EffectList();
    public EffectList m_dropEffects = new EffectList();
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);

    public Inventory GetInventory() => m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (amount <= 0 || item == null || !inventory.ContainsItem(item)) return false;
        ItemDrop.ItemData dropped = item.Clone();
        dropped.m_stack = Mathf.Min(amount, item.m_stack);
        inventory.RemoveItem(item, amount);
        // The dropped copy is only recorded in this list, unlike the game, which spawns it as an
        // item lying in the world.
        Dropped.Add(dropped);
        m_dropEffects.Create(transform.position, Quaternion.identity);
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public long m_playerID = 1;
    public float m_maxCarryWeight = 300f;
    public bool m_teleporting;
    public readonly List<string> m_messages = new List<string>();

    public long GetPlayerID() => m_playerID;
    public bool IsTeleporting() => m_teleporting;
    public float GetMaxCarryWeight() => m_maxCarryWeight;
    /// <summary>
    /// Only the text is recorded; the message type, amount and icon are ignored, while the game
    /// shows the message on its HUD.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) => m_messages.Add(msg);
}

public class Piece : MonoBehaviour
{
    public long m_creator;
    public long GetCreator() => m_creator;
    public bool IsPlacedByPlayer() => m_creator != 0;
}

public class Ship : MonoBehaviour { }

public class Vagon : MonoBehaviour
{
    public bool m_inUse;
    public bool InUse() => m_inUse;
}

// A ward: inside its radius only the players it permits may use things.
public class PrivateArea : MonoBehaviour
{
    public float m_radius = 10f;
    public readonly List<long> m_permitted = new List<long>();

    /// <summary>
    /// The flash and ward-check flags are ignored in this stub, unlike the game, which can flash
    /// the wards that deny access.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0;
        return Engine.All<PrivateArea>().All(a => !a.isActiveAndEnabled
            || (a.transform.position - point).magnitude > a.m_radius + radius || a.m_permitted.Contains(me));
    }
}

public class Container : MonoBehaviour
{
    public enum PrivacySetting { Private, Public }

    public string m_name = "piece_chest";
    public int m_width = 5, m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone = true;
    public Vagon m_wagon;
    public EffectList m_openEffects = new EffectList();
    private ZNetView m_nview;
    private Piece m_piece;
    private Inventory m_inventory;
    private bool m_inUse;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;

    /// <summary>Opening shows for everyone: the network object carries it and the lid opens.</summary>
    public void SetInUse(bool inUse)
    {
        if (inUse && !m_inUse) m_openEffects.Create(transform.position, transform.rotation);
        m_inUse = inUse;
        m_nview?.GetZDO()?.Set("InUse".GetStableHashCode(), inUse ? 1 : 0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool CheckAccess(long playerID) =>
        m_privacy == PrivacySetting.Public || m_piece == null || m_piece.GetCreator() == playerID;

    /// <summary>The game's Place stacks: granted unless another player has the container open.</summary>
    public void StackAll()
    {
        if (Player.m_localPlayer != null) RPC_StackResponse(ZNet.GetUID(), !IsInUse() || s_openHere == this);
    }

    /// <summary>The container the local player has open.</summary>
    internal static Container s_openHere;

    // The game's own: every stack of the player's that this container already holds goes in.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_StackResponse(long sender, bool granted)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        if (!granted)
        {
            player.Message(MessageHud.MessageType.Center, "$msg_inuse");
            return;
        }
        HashSet<string> names = new HashSet<string>(m_inventory.GetAllItems().Select(i => i.m_shared.m_name));
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems().ToList())
            if (names.Contains(item.m_shared.m_name) && m_inventory.AddItem(item))
                player.GetInventory().RemoveItem(item);
    }
}

public class EffectList
{
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>
    /// The parent, scale and variant are ignored in this stub; the game uses them to attach, size
    /// and choose the spawned effects.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        List<GameObject> made = new List<GameObject>();
        foreach (EffectData e in m_effectPrefabs.Where(e => e.m_enabled && e.m_prefab != null))
        {
            GameObject go = Object.Instantiate(e.m_prefab, basePos, baseRot);
            foreach (ZSFX z in go.GetComponentsInChildren<ZSFX>())
                if (z.m_playOnAwake) z.Play();
            Object.Destroy(go, 10f);
            made.Add(go);
        }
        return made.ToArray();
    }
}

// A sound: plays one of its clips through its audio source.
public class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips = new AudioClip[0];
    public bool m_playOnAwake = true;
    public float m_minPitch = 1f, m_maxPitch = 1f, m_minVol = 1f, m_maxVol = 1f, m_minDelay, m_maxDelay;
    public int m_maxConcurrentSources;

    /// <summary>
    /// The pitch, volume and delay ranges and the source limit are ignored in this stub, unlike the
    /// game, which randomizes pitch and volume within them.
    /// </summary>
    public void Play()
    {
        AudioSource source = GetComponent<AudioSource>();
        if (source == null || m_audioClips.Length == 0) return;
        source.clip = m_audioClips[Random.Range(0, m_audioClips.Length)];
        source.Play();
    }
}

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    public AudioMixerGroup m_guiMixer;
}

public class StationExtension : MonoBehaviour
{
    public GameObject m_connectionPrefab;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
}

public static class Utils
{
    public static Camera GetMainCamera() => Camera.main;
}
