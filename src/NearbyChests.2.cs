using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace SelroDor;

// Tracks loaded containers and picks those in reach that the local player may use alongside the open one.
internal static class NearbyChests
{
  internal static readonly AccessTools.FieldRef<Container, ZNetView> NView =
    AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");
  private static readonly AccessTools.FieldRef<Container, Piece> PieceOf =
    AccessTools.FieldRefAccess<Container, Piece>("m_piece");
  private static readonly AccessTools.FieldRef<Container, bool> InUseFlag =
    AccessTools.FieldRefAccess<Container, bool>("m_inUse");
  private static readonly AccessTools.FieldRef<bool> PublicServer =
    AccessTools.StaticFieldRefAccess<bool>(AccessTools.Field(typeof(ZNet), "m_publicServer"));
  private static readonly System.Func<Container, long, bool> CheckAccess =
    AccessTools.MethodDelegate<System.Func<Container, long, bool>>(
      AccessTools.Method(typeof(Container), "CheckAccess"));

  private static readonly List<Container> All = new();
  /// <summary>
  /// The key is hashed once; InUse reads it and Claim writes it.
  /// </summary>
  private static readonly int InUseKey = "InUse".GetStableHashCode();
  /// <summary>
  /// Unity's null check also matches destroyed containers, so RemoveAll prunes them.
  /// </summary>
  private static readonly System.Predicate<Container> IsGone = c => c == null;

  [HarmonyPatch(typeof(Container), "Awake")]
  private static class AwakePatch
  {
    /// <summary>
    /// Containers without a network view are never tracked.
    /// </summary>
    private static void Postfix(Container __instance) { if (NView(__instance) != null) All.Add(__instance); }
  }

  // Registered containers within range of a point whose network view has an owner.
  internal static List<Container> InRange(Vector3 point, float range)
  {
    All.RemoveAll(IsGone);
    List<Container> list = new();
    // Squared distances are compared, excluding the edge. Range 10 gives 100, so a container
    // exactly 10 away is left out.
    float r2 = range * range;
    foreach (Container c in All)
    {
      if ((point - c.transform.position).sqrMagnitude >= r2)
        continue;
      ZNetView nv = NView(c);
      // Only containers whose network view has an owner are listed.
      if (nv != null && nv.HasOwner())
        list.Add(c);
    }
    return list;
  }

  // The open container first, then usable containers in reach unless only the open one is wanted,
  // the range is zero or nearby storage is not allowed here.
  internal static List<Container> ForPouch(Player player, bool onlyThisChest, Container current, float range)
  {
    List<Container> grid = new();
    // The open container is always first, even when nothing else is added.
    if (current != null)
      grid.Add(current);
    if (onlyThisChest || range <= 0f || !AreaAllowed())
      return grid;

    bool singleplayer = IsTrueSingleplayer();
    long playerId = player.GetPlayerID();
    // The open container is skipped here so it is not listed twice.
    foreach (Container c in InRange(player.transform.position, range))
      if (c != current && CanUse(c, playerId, singleplayer))
        grid.Add(c);
    return grid;
  }

  // A local, non-public, non-dedicated server with no connected peers.
  internal static bool IsTrueSingleplayer() =>
    !ZNet.IsOpenServer() && !PublicServer() && ZNet.instance != null &&
    ZNet.instance.IsServer() && !ZNet.instance.IsDedicated() &&
    ZNet.instance.GetConnectedPeers().Count == 0;

  // Nearby storage is allowed in singleplayer, with MUC, or when the multiplayer setting opts in.
  internal static bool AreaAllowed() =>
    IsTrueSingleplayer() || StackifyPlugin.HasMuc || StackifyPlugin.MultiplayerWithoutMuc.Value;

  internal static bool CanUse(Container c, long playerId, bool singleplayer)
  {
    // Containers carried by another player are skipped.
    if (NView(c).GetComponent<Player>() is { } nearbyPlayer && nearbyPlayer != Player.m_localPlayer)
      return false;
    if (!CheckAccess(c, playerId))
      return false;
    // A guarded container needs ward access at its own position.
    if (c.m_checkGuardStone && !PrivateArea.CheckAccess(c.transform.position, 0f, true, false)) return false;
    // A built piece counts if a player placed it or the setting allows others. A container that is
    // not a piece counts only as a drawer or with the setting.
    if (PieceOf(c) is { } piece)
    {
      if (!piece.IsPlacedByPlayer() && !StackifyPlugin.NonPlayerBuilt.Value) return false;
    }
    else if (c.m_name != "piece_chest_drawer" && !StackifyPlugin.NonPhysicalContainers.Value)
      return false;
    // With MUC, the ship and in-use checks are skipped.
    if (StackifyPlugin.HasMuc) return true;
    // Outside singleplayer, containers on a ship are skipped.
    if (!singleplayer && c.transform.root.GetComponentInChildren<Ship>() != null) return false;
    return !InUse(c);
  }

  // In use if the ZDO flag is set, the container reports it, or its wagon is in use.
  private static bool InUse(Container c)
  {
    ZDO zdo = NView(c).GetZDO();
    return (zdo != null && zdo.GetInt(InUseKey) == 1) || c.IsInUse() || (c.m_wagon != null && c.m_wagon.InUse());
  }

  // Takes ownership when claiming, marks the container in use (only through the ZDO when quiet) and
  // pushes the ZDO at once.
  internal static void Claim(Container c, bool inUse)
  {
    ZNetView nv = NView(c);
    // Ownership is taken only when claiming, not when releasing.
    if (inUse)
      nv.ClaimOwnership();
    InUseFlag(c) = inUse;
    // Quiet mode writes only the ZDO flag, not the container's own SetInUse.
    if (StackifyPlugin.QuietChests.Value)
      nv.GetZDO().Set(InUseKey, inUse ? 1 : 0);
    else
      c.SetInUse(inUse);
    ZDOMan.instance.ForceSendZDO(ZNet.GetUID(), nv.GetZDO().m_uid);
  }
}
