/*
 * Tracks every container that wakes with a network view and picks the nearby ones that may be
 * used. InRange filters them by distance and ownership. ForPouch puts the open container first and
 * adds those passing CanUse when AreaAllowed holds. Claim marks a container busy or free across
 * the network.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SelroDor;

internal static class NearbyChests
{
    private static readonly List<Container> All = new();
    internal static readonly AccessTools.FieldRef<Container, ZNetView> NView = AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");
    private static readonly AccessTools.FieldRef<Container, Piece> PieceOf = AccessTools.FieldRefAccess<Container, Piece>("m_piece");
    private static readonly AccessTools.FieldRef<Container, bool> InUseFlag = AccessTools.FieldRefAccess<Container, bool>("m_inUse");
    private static readonly AccessTools.FieldRef<bool> PublicServer = AccessTools.StaticFieldRefAccess<bool>(AccessTools.Field(typeof(ZNet), "m_publicServer"));
    private static readonly System.Func<Container, long, bool> CheckAccess = AccessTools.MethodDelegate<System.Func<Container, long, bool>>(AccessTools.Method(typeof(Container), "CheckAccess"));
    /// <summary>
    /// Key for the quiet in-use flag that Claim writes and InUse reads.
    /// </summary>
    private static readonly int InUseKey = "InUse".GetStableHashCode();
    /// <summary>
    /// Destroyed Unity objects compare equal to null, so this predicate finds dead entries.
    /// </summary>
    private static readonly System.Predicate<Container> IsGone = c => c == null!;

    /// <summary>
    /// Keeps only containers strictly in range whose network view has an owner. Distances are
    /// compared squared, so range 5 gives a limit of 25.
    /// </summary>
    internal static List<Container> InRange(Vector3 point, float range)
    {
        All.RemoveAll(IsGone);
        List<Container> list = new();
        float limit = range * range;
        foreach (Container c in All)
        {
            if ((point - c.transform.position).sqrMagnitude >= limit) continue;
            ZNetView? nv = NView(c);
            if (nv != null && nv.HasOwner()) list.Add(c);
        }
        return list;
    }

    /// <summary>
    /// The open container is always first when present; others are added only with a positive range
    /// and when the area is allowed.
    /// </summary>
    internal static List<Container> ForPouch(Player player, bool onlyThisChest, Container current, float range)
    {
        List<Container> list = new();
        if (current != null) list.Add(current);
        if (onlyThisChest || range <= 0f || !AreaAllowed()) return list;

        bool single = IsTrueSingleplayer();
        long me = player.GetPlayerID();
        foreach (Container c in InRange(player.transform.position, range))
            if (c != current && CanUse(c, me, single)) list.Add(c);
        return list;
    }

    /// <summary>
    /// Counts only a local, non-dedicated, non-public server with no connected peers.
    /// </summary>
    internal static bool IsTrueSingleplayer()
        => !ZNet.IsOpenServer() && !(bool)PublicServer()
           && ZNet.instance != null && ZNet.instance.IsServer()
           && !ZNet.instance.IsDedicated()
           && ZNet.instance.GetConnectedPeers().Count == 0;

    internal static bool AreaAllowed() => IsTrueSingleplayer() || StackifyPlugin.HasMuc || StackifyPlugin.MultiplayerWithoutMuc.Value;

    /// <summary>
    /// Rejects containers attached to another player, containers the game's access check refuses,
    /// and ward-guarded ones without access. Containers not placed by players, and non-piece
    /// containers other than drawers, need their config switch. Without HasMuc, ship containers are
    /// skipped outside single player, and busy containers are always skipped.
    /// </summary>
    internal static bool CanUse(Container c, long playerId, bool singleplayer)
    {
        if (NView(c)?.GetComponent<Player>() != null && NView(c)!.GetComponent<Player>() != Player.m_localPlayer) return false;
        if (!CheckAccess(c, playerId)) return false;
        if (c.m_checkGuardStone && !PrivateArea.CheckAccess(c.transform.position)) return false;
        Piece? piece = PieceOf(c);
        if (piece != null ? !piece.IsPlacedByPlayer() && !StackifyPlugin.NonPlayerBuilt.Value
            : c.m_name != "piece_chest_drawer" && !StackifyPlugin.NonPhysicalContainers.Value) return false;
        if (StackifyPlugin.HasMuc) return true;
        return (singleplayer || c.transform.root.GetComponentInChildren<Ship>() == null) && !InUse(c);
    }

    private static bool InUse(Container c)
        => NView(c).GetZDO() is { } z && z.GetInt(InUseKey) == 1
           || c.IsInUse()
           || c.m_wagon != null && c.m_wagon.InUse();

    /// <summary>
    /// Ownership is claimed only when taking the container. The ZDO is sent at once so peers see
    /// the change.
    /// </summary>
    internal static void Claim(Container c, bool inUse)
    {
        ZNetView nv = NView(c);
        if (inUse) nv.ClaimOwnership();
        InUseFlag(c) = inUse;
        if (StackifyPlugin.QuietChests.Value) nv.GetZDO().Set(InUseKey, inUse ? 1 : 0);
        else c.SetInUse(inUse);
        ZDOMan.instance.ForceSendZDO(ZNet.GetUID(), nv.GetZDO().m_uid);
    }

    [HarmonyPatch(typeof(Container), "Awake")]
    private static class AwakePatch
    {
        private static void Postfix(Container __instance) { if (NView(__instance) != null) All.Add(__instance); }
    }
}
