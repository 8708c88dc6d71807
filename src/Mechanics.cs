/*
 * Small helpers. A name cache re-cleans or re-localizes only when its inputs change. A session
 * tracker registers each new transport once and enters a world only when the world id changes. A
 * water check finds the swim height.
 */
using System;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace TrophyGuard
{
  internal sealed class NameCache
  {
    private int languageRevision = -1;
    private string raw;
    private string cleaned;
    private string label;
    private string translated;

    /// <summary>
    /// A non-empty cleaned name wins. Otherwise the localized fallback is cached until the fallback
    /// text or the language revision changes.
    /// </summary>
    internal string Get(string name, string fallback, int revision, Func<string, string> localize)
    {
      if (cleaned == null || raw != name)
      {
        raw = name;
        cleaned = Rules.CleanName(name);
      }
      if (cleaned.Length > 0) return cleaned;
      if (translated == null || label != fallback || languageRevision != revision)
      {
        translated = localize(fallback);
        label = fallback;
        languageRevision = revision;
      }
      return translated;
    }
  }

  internal sealed class NetworkSession<T> where T : class
  {
    private T transport;
    private long world;
    internal bool Ready { get; private set; }

    /// <summary>
    /// Returns false and clears Ready when an input is missing or there is no connection. A new
    /// transport object triggers register and then enterWorld. Ready stays false while enterWorld
    /// runs, so if it throws, the next call retries.
    /// </summary>
    internal bool Start(T candidate, long? worldId, bool connected,
      Action<T> register, Action<long> enterWorld)
    {
      if (candidate == null || worldId == null || !connected)
      {
        Ready = false;
        return false;
      }
      if (!ReferenceEquals(transport, candidate))
      {
        Ready = false;
        register(candidate);
        transport = candidate;
      }
      if (!Ready || world != worldId.Value)
      {
        Ready = false;
        enterWorld(worldId.Value);
        world = worldId.Value;
        Ready = true;
      }
      return true;
    }
  }

  internal static class Habitat
  {
    private static bool Finite(float value) =>
      !float.IsNaN(value) && !float.IsInfinity(value);

    /// <summary>
    /// root is the surface minus the swim depth and must lie at least 0.15 above the bottom.
    /// Example: surface 30, depth 1.5 and bottom 28 give root 28.5, which passes.
    /// </summary>
    internal static bool TryWaterHeight(float surface, float bottom,
      float swimDepth, out float root)
    {
      root = surface - swimDepth;
      return Finite(surface) && Finite(bottom) && Finite(swimDepth) && Finite(root)
        && swimDepth > 0f && root - bottom >= 0.15f;
    }
  }
}
