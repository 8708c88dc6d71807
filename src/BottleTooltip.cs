/*
 * Harmony postfix on ItemData.GetTooltip that adds a resting guardian's name, owner, current
 * health and time to full rest to the tooltip of catalog items carrying a BottleState payload.
 */
namespace TrophyGuard;

using System;
using System.Globalization;
using System.IO;
using HarmonyLib;

[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
    new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
internal static class BottleTooltip
{
    private static void Postfix(ItemDrop.ItemData item, ref string __result)
    {
        // Items outside the catalog or without the payload keep their tooltip unchanged.
        if (Catalog.FromItem(item) is null || !item.m_customData.TryGetValue(BottleState.ItemKey, out var text))
        {
            return;
        }
        try
        {
            var bottle = BottleState.Decode(text);
            // One timestamp is read, so health and remaining time agree.
            long now = DateTime.UtcNow.Ticks;
            // An empty name falls back to the species label, then "Guardian", and an empty owner
            // name shows the numeric owner; health is floored and time rounded up, so 0.999 shows
            // 99% with 1 s left.
            __result += "\n\n" + Texts.T("tg_rest_name") + ": "
                + (bottle.Name.Length > 0 ? bottle.Name : Localization.instance.Localize(Catalog.Find(bottle.Species)?.Label ?? "Guardian"))
                + "\n" + Texts.T("tg_owner") + ": "
                + (bottle.OwnerName.Length > 0 ? bottle.OwnerName : bottle.Owner.ToString(CultureInfo.InvariantCulture))
                + "\n" + Texts.T("tg_rest_health") + ": " + Math.Floor(bottle.HealthAt(now) * 100).ToString()
                + "%\n" + (bottle.SecondsLeft(now) <= 0 ? Texts.T("tg_rest_ready")
                : Texts.T("tg_rest_time") + ": "
                + Math.Ceiling(bottle.SecondsLeft(now)).ToString() + " s")
                + "\n" + Texts.T("tg_rest_bound");
        }
        catch (InvalidDataException)
        {
            // A payload that fails to decode yields a warning line instead.
            __result += "\n" + Texts.T("tg_invalid_bottle");
        }
    }
}
