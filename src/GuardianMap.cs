/*
 * Tracks guardians on the minimap from received packets and draws them as green arrow pins.
 * Receive replaces the marker set with the packet's entries. Tick, called from each Update,
 * follows the current Minimap, looks up loaded instances at most every 0.2 seconds and keeps one
 * pin per visible guardian. StylePins, called each LateUpdate, turns those pins into rotated
 * copies of the player arrow. All markers are cleared when the local player or world changes or no
 * packet arrives for 15 seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace TrophyGuard
{
  [HarmonyPatch(typeof(Character), "GetTopPoint")]
  internal static class GuardianHud
  {
    /// <summary>
    /// For a guardian with an enabled capsule, the HUD point is set 0.15 above the top of the
    /// capsule bounds and centred horizontally on it.
    /// </summary>
    private static void Postfix(Character __instance, ref Vector3 __result)
    {
      if (!__instance.GetComponent<Guardian>()) return;
      CapsuleCollider capsule = __instance.GetComponent<CapsuleCollider>();
      if (capsule == null || !capsule.enabled) return;
      Bounds bounds = capsule.bounds;
      __result = new Vector3(bounds.center.x, bounds.max.y + 0.15f, bounds.center.z);
    }
  }

  internal static class GuardianMap
  {
    /// <summary>
    /// One tracked guardian: its last received owner, position, name and species, plus its loaded
    /// instance and pin when present. Heading keeps the last known yaw, so the arrow still points
    /// somewhere after the instance unloads.
    /// </summary>
    private sealed class Marker
    {
      internal long Owner;
      internal Vector3 Position;
      internal string Name;
      internal Species Species;
      internal Guardian Loaded;
      internal Transform LoadedTransform;
      internal float Heading;
      internal Minimap.PinData Pin;
      internal readonly NameCache DisplayName = new NameCache();
    }

    /// <summary>
    /// Keyed by the guardian's ZDOID, so packet entries and loaded instances match the same marker.
    /// </summary>
    private static readonly Dictionary<ZDOID, Marker> Markers =
      new Dictionary<ZDOID, Marker>();
    private static readonly Color ArrowColor =
      new Color(0.40f, 0.95f, 0.45f, 1f);
    private static Minimap map;
    private static Image smallArrow;
    private static Image largeArrow;
    private const float ArrowScale = 0.65f;
    private static float receivedAt;
    private static float nextRefresh;
    /// <summary>
    /// player and world record which local player and world the markers belong to; zero means no
    /// packet yet.
    /// </summary>
    private static long player;
    private static long world;

    /// <summary>
    /// Pins are removed while map is still set, because removal elsewhere also happens only when a
    /// map is present.
    /// </summary>
    internal static void Clear()
    {
      foreach (Marker marker in Markers.Values)
        if (map && marker.Pin != null) map.RemovePin(marker.Pin);
      Markers.Clear();
      map = null;
      largeArrow = null;
      smallArrow = null;
      player = 0;
      world = 0;
      nextRefresh = 0f;
    }

    internal static void Receive(ZPackage packet)
    {
      if (!Player.m_localPlayer || !ZNet.instance) return;
      // A packet for a different player or world discards all existing markers first.
      if (player != Player.m_localPlayer.GetPlayerID()
          || world != ZNet.instance.GetWorldUID())
        Clear();
      player = Player.m_localPlayer.GetPlayerID();
      world = ZNet.instance.GetWorldUID();
      int count = packet.ReadInt();
      // A negative count, or one above 10000, drops the whole packet and leaves the current
      // markers as they are.
      if (count < 0 || count > 10000) return;
      HashSet<ZDOID> seen = new HashSet<ZDOID>();
      for (int index = 0; index < count; index++)
      {
        ZDOID id = packet.ReadZDOID();
        long owner = packet.ReadLong();
        Vector3 position = packet.ReadVector3();
        string raw = Rules.CleanName(packet.ReadString());
        Species species = Catalog.Find(packet.ReadString());
        // Entries the local player may not use, or with non-finite coordinates or an unknown
        // species, are skipped. They are absent from seen, so any existing marker for them is
        // removed below.
        if (!Network.CanUse(owner, player) || !Rules.Finite(position.x)
            || !Rules.Finite(position.y) || !Rules.Finite(position.z) || species == null)
          continue;
        seen.Add(id);
        if (!Markers.TryGetValue(id, out Marker marker))
        {
          marker = new Marker();
          Markers.Add(id, marker);
        }
        marker.Owner = owner;
        marker.Position = position;
        marker.Name = raw;
        marker.Species = species;
      }
      // ToArray takes a snapshot so Remove can change the dictionary during the loop.
      foreach (ZDOID id in Markers.Keys.Where(id => !seen.Contains(id)).ToArray())
        Remove(id);
      receivedAt = Time.unscaledTime;
      nextRefresh = 0f;
    }

    internal static void Prune()
    {
      foreach (ZDOID id in Markers.Keys
        .Where(id => !Network.CanUse(Markers[id].Owner, player)).ToArray()) Remove(id);
    }

    private static void Remove(ZDOID id)
    {
      if (map && Markers[id].Pin != null) map.RemovePin(Markers[id].Pin);
      Markers.Remove(id);
    }

    internal static void Tick()
    {
      // Clears everything when the session is not ready, there is no local player, the player or
      // world changed after a packet, or the last packet is over 15 seconds old.
      if (!Network.SessionReady || !Player.m_localPlayer
          || (player != 0L
            && (player != Player.m_localPlayer.GetPlayerID()
              || world != ZNet.instance.GetWorldUID()))
          || Time.unscaledTime - receivedAt > 15f)
      {
        Clear();
        return;
      }
      // A new or destroyed Minimap invalidates all pins and cached arrow images and forces a
      // refresh this frame.
      if (map != Minimap.instance)
      {
        foreach (Marker marker in Markers.Values)
        {
          if (map && marker.Pin != null) map.RemovePin(marker.Pin);
          marker.Pin = null;
        }
        map = Minimap.instance;
        largeArrow = null;
        smallArrow = null;
        nextRefresh = 0f;
      }
      if (!map) return;
      // Instance lookups and label updates happen only on refresh frames; other frames just move
      // existing pins.
      bool refresh = Time.unscaledTime >= nextRefresh;
      if (refresh) nextRefresh = Time.unscaledTime + 0.2f;
      foreach (KeyValuePair<ZDOID, Marker> pair in Markers)
      {
        Marker marker = pair.Value;
        if (refresh)
        {
          GameObject obj = ZNetScene.instance
            ? ZNetScene.instance.FindInstance(pair.Key)
            : null;
          marker.LoadedTransform = obj ? obj.transform : null;
          marker.Loaded = obj
            ? obj.GetComponent<Guardian>()
            : null;
        }
        Vector3 position = marker.LoadedTransform
          ? marker.LoadedTransform.position
          : marker.Position;
        Guardian guardian = marker.Loaded;
        // A loaded guardian that is invalid, dead or flagged as stored has its pin hidden. Its
        // marker stays until a packet drops it.
        if (guardian && (!guardian.Valid || guardian.Character.IsDead()
          || guardian.View.GetZDO().GetBool(Guardian.StoredKey, false)))
        {
          if (marker.Pin != null) map.RemovePin(marker.Pin);
          marker.Pin = null;
          continue;
        }
        if (!refresh && marker.Pin != null)
        {
          marker.Pin.m_pos = position;
          continue;
        }
        // A loaded guardian supplies its own name. Otherwise the packet name is used, falling back
        // to the species label in the current language.
        string display = guardian
          ? guardian.DisplayName()
          : marker.DisplayName.Get(
            marker.Name,
            marker.Species.Label,
            Texts.LanguageRevision,
            Texts.Localize);
        // A changed label is applied by removing the pin and adding a new one.
        if (marker.Pin != null && marker.Pin.m_name != display)
        {
          map.RemovePin(marker.Pin);
          marker.Pin = null;
        }
        if (marker.Pin == null)
          marker.Pin = map.AddPin(position, Minimap.PinType.Icon3,
            display, false, false);
        marker.Pin.m_pos = position;
      }
    }

    internal static void StylePins()
    {
      // Runs only while the stored map is still the live one and markers exist.
      if (!map || map != Minimap.instance || Markers.Count == 0) return;
      if (!smallArrow && map.m_smallMarker != null)
        smallArrow = map.m_smallMarker.GetComponentInChildren<Image>(true);
      if (!largeArrow && map.m_largeMarker != null)
        largeArrow = map.m_largeMarker.GetComponentInChildren<Image>(true);
      // Uses the arrow of whichever map view is showing and falls back to whichever was found.
      // Without a sprite, pins stay as they are.
      Image arrow = (map.m_largeRoot && map.m_largeRoot.activeSelf)
        ? largeArrow
        : smallArrow;
      if (!arrow) arrow = smallArrow ? smallArrow : largeArrow;
      if (!arrow || arrow.sprite == null) return;
      // Example: a 32 by 32 player arrow gives pins of 20.8 by 20.8.
      Vector2 size = arrow.rectTransform.rect.size * ArrowScale;
      foreach (Marker marker in Markers.Values)
      {
        Minimap.PinData pin = marker.Pin;
        if (pin == null) continue;
        pin.m_icon = arrow.sprite;
        if (!pin.m_uiElement || !pin.m_iconElement) continue;
        pin.m_iconElement.sprite = arrow.sprite;
        pin.m_iconElement.color = ArrowColor;
        pin.m_iconElement.preserveAspect = true;
        if (pin.m_uiElement.rect.width != size.x)
          pin.m_uiElement.SetSizeWithCurrentAnchors(
            RectTransform.Axis.Horizontal, size.x);
        if (pin.m_uiElement.rect.height != size.y)
          pin.m_uiElement.SetSizeWithCurrentAnchors(
            RectTransform.Axis.Vertical, size.y);
        if (marker.LoadedTransform)
          marker.Heading = marker.LoadedTransform.eulerAngles.y;
        // The yaw is negated so the arrow turns on the map the same way the creature turns in the
        // world.
        pin.m_uiElement.localRotation = Quaternion.Euler(0f, 0f, -marker.Heading);
      }
    }
  }
}
