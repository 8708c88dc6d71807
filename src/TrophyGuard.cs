/*
 * Client side of a guardian mod. Harmony patches let the local player add or remove another player
 * as an ally with Ctrl+Shift+Use, and show that choice in the hover text. Pure helpers cover
 * orders, radii, recipes and summon outcomes. Summoning runs the journaled summon and capture
 * flow: Use and Capture append a "begin" ticket to a per-character journal, Ready replays entries
 * the character has not yet checkpointed, Tick resends the pending ticket every five seconds, and
 * Reply turns the server answer into a "stored", "ok" or "refund" entry.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;

namespace TrophyGuard
{
    /// <summary>
    /// Inventory steps needed to replay journal entries. Each has a Can form that only tests, and a
    /// form that applies the change.
    /// </summary>
    internal interface IJournalInventory
    {
        bool CanConsume(OperationTicket ticket);
        bool Consume(OperationTicket ticket);
        bool CanRefund(OperationTicket ticket);
        bool Refund(OperationTicket ticket);
        bool CanStore(OperationTicket ticket);
        bool Store(OperationTicket ticket);
    }
    internal enum Order { Follow = 0, Stay = 1, Guard = 2, Recovery = 3 }
    internal enum BottleBiome { Meadows = 0, BlackForest = 1, Swamp = 2, Mountain = 3, Plains = 4, Mistlands = 5, AshLands = 6, DeepNorth = 7 }
    [HarmonyPatch(typeof(Player), "Interact")]
    internal static class AllyInteract
    {
        /// <summary>
        /// Returning false skips the game's own Interact, so a Ctrl+Shift press on another player
        /// never also opens the normal interaction.
        /// </summary>
        private static bool Prefix(Player __instance, GameObject go, bool hold)
        {
            if (__instance != Player.m_localPlayer || !go) return true;
            Player other = go.GetComponentInParent<Player>();
            bool ally = (ZInput.GetKey(KeyCode.LeftControl, true) || ZInput.GetKey(KeyCode.RightControl, true)) && (ZInput.GetKey(KeyCode.LeftShift, true) || ZInput.GetKey(KeyCode.RightShift, true));
            if (!other || other == __instance || !ally) return true;
            // The toggle fires only on a single press, never on hold, and not while dead,
            // attacking, dodging or holding Alt.
            if (!hold && !__instance.IsDead() && !__instance.InAttack() && !__instance.InDodge() && !ZInput.GetKey(KeyCode.LeftAlt, true) && !ZInput.GetKey(KeyCode.RightAlt, true)) Network.ToggleAlly(other);
            return false;
        }
    }
    [HarmonyPatch(typeof(Player), "GetHoverText")]
    internal static class AllyHover
    {
        private static void Postfix(Player __instance, ref string __result)
        {
            Player local = Player.m_localPlayer;
            if (!local || __instance == local || __instance.GetPlayerID() == 0L) return;
            // Shows the remove option when Network.CanUse already links the two player ids, and
            // the add option otherwise.
            string key = !Network.AlliesReady ? "tg_allies_loading" : Network.CanUse(local.GetPlayerID(), __instance.GetPlayerID()) ? "tg_remove_ally" : "tg_add_ally";
            __result += Localization.instance.Localize("\n[<color=yellow>Ctrl + Shift + $KEY_Use</color>] " + Texts.T(key));
        }
    }
    internal static class Rules
    {
        /// <summary>
        /// Maximum number of live guardians per owner, as checked in SummonRules.
        /// </summary>
        internal const int Limit = 9;
        internal const float StatFactor = 0.2f;
        /// <summary>
        /// Full damage only when attack settings are on and hit data exists; otherwise 0.2.
        /// </summary>
        internal static float AreaDamageFactor(bool useAttackSettings, bool hasHitData) { return useAttackSettings && hasHitData ? 1f : StatFactor; }
        /// <summary>
        /// Guard cycles 2 → 5 → 10 → 2. Any other radius, such as 7, resets to 2, and other orders
        /// always use 2.
        /// </summary>
        internal static int NextRadius(Order order, int radius) { return order == Order.Guard ? (radius == 2 ? 5 : radius == 5 ? 10 : 2) : 2; }
        internal static Order Toggle(Order order) { return order != Order.Follow ? Order.Follow : Order.Stay; }
        /// <summary>
        /// Switches to Stay only when already following the acting player. For example, a guardian
        /// following A and toggled by B goes to Follow.
        /// </summary>
        internal static Order SharedToggle(Order order, long followed, long actor) { return order != Order.Follow || followed != actor ? Order.Follow : Order.Stay; }
        internal static bool Within(float x, float z, float cx, float cz, float radius)
        {
            if (!Finite(x) || !Finite(z) || !Finite(cx) || !Finite(cz) || !Finite(radius) || radius < 0f) return false;
            // The check works in doubles on x and z only, with the edge inclusive: point (3,4)
            // against centre (0,0) and radius 5 gives 25 <= 25, so true.
            double dx = (double)x - cx, dz = (double)z - cz;
            return dx * dx + dz * dz <= (double)radius * radius;
        }
        internal static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        /// <summary>
        /// Walks text elements, so a combined emoji or accented sequence counts once. Elements with
        /// '&lt;', '&gt;', '|' or control characters are dropped, and at most 32 kept elements are
        /// taken before trimming. Null gives "".
        /// </summary>
        internal static string CleanName(string value)
        {
            StringBuilder result = new StringBuilder();
            TextElementEnumerator elements = StringInfo.GetTextElementEnumerator(value ?? "");
            int count = 0;
            while (elements.MoveNext() && count < 32)
            {
                string element = elements.GetTextElement();
                if (element.IndexOfAny(new[] { '<', '>', '|' }) >= 0 || element.Any(char.IsControl)) continue;
                result.Append(element); count++;
            }
            return result.ToString().Trim();
        }
    }
    internal static class RecipeRules
    {
        internal static bool UsesNorthIce(string species) { return species == "Greydwarf_Frozen" || species == "Greydwarf_Shaman_Frozen" || species == "Skeleton_DeepNorth"; }
        internal static List<KeyValuePair<string, int>> Materials(string vial, string trophy, string species)
        {
            List<KeyValuePair<string, int>> result = new List<KeyValuePair<string, int>>{
                new KeyValuePair<string, int>(vial, 1), new KeyValuePair<string, int>(trophy, 2),
                new KeyValuePair<string, int>("SurtlingCore", 1), new KeyValuePair<string, int>("FineWood", 1)};
            // Ice is added only for the three northern species named in UsesNorthIce.
            if (UsesNorthIce(species)) result.Add(new KeyValuePair<string, int>("Ice", 2));
            return result;
        }
    }
    internal static class SummonRules
    {
        /// <summary>
        /// Returns "ok" when a record for this owner, nonce and requester already exists, so a
        /// repeated request is answered the same way. Otherwise it returns "position" for a bad
        /// spot, "limit" at 9 or more live guardians, or null to let the summon go ahead.
        /// </summary>
        internal static string ExistingOutcome(IEnumerable<GuardianRecord> records, long owner, string nonce, bool validPosition, long requester = 0L)
        {
            if (requester == 0L) requester = owner;
            int live = 0;
            foreach (GuardianRecord record in records)
            {
                // A record with Requester 0 counts as requested by its owner.
                if (record.Owner == owner && record.Request == nonce && (record.Requester == 0L ? record.Owner : record.Requester) == requester) return "ok";
                if (record.Owner == owner && record.Alive) live++;
            }
            // A bad position is reported before the limit; with 9 live records, no match and a
            // valid spot, the result is "limit".
            return validPosition ? (live >= Rules.Limit ? "limit" : null) : "position";
        }
    }
    internal struct GuardianRecord { internal long Owner, Requester; internal string Request; internal bool Alive; }
    internal static class Summoning
    {
        /// <summary>
        /// The pending ticket lives in the character's custom data under a key derived from the
        /// world, so each world keeps its own pending entry.
        /// </summary>
        private static string Key { get { return ClientReplay.PendingKey(ZNet.instance.GetWorldUID()); } }
        /// <summary>
        /// Earliest unscaled time for the next resend in Tick.
        /// </summary>
        private static float retryAt;
        /// <summary>
        /// Per-character client state. Write is the single outstanding journal append, and no new
        /// mutation starts until it finishes. Failed latches after a load, write or replay error, and
        /// the store then stays disabled for the session.
        /// </summary>
        private sealed class Store
        {
            internal ClientJournal Journal; internal Task Write; internal bool Failed;
            internal string Notice; internal long NoticeWorld;
        }
        private static readonly Dictionary<long, Store> Stores = new Dictionary<long, Store>();
        /// <summary>
        /// Set by Ready to the local player's store. Queue relies on it, so it must only run after
        /// Ready returned true.
        /// </summary>
        private static Store Current;

        private static bool Ready()
        {
            Player player = Player.m_localPlayer;
            if (!player || !Network.SessionReady || !Game.instance) return false;
            long localId = player.GetPlayerID();
            if (localId == 0L) return false;
            // The store is created once per player id; a journal that fails to open marks it
            // failed for the rest of the session.
            if (!Stores.TryGetValue(localId, out Current))
            {
                Current = new Store(); Stores.Add(localId, Current);
                try
                {
                    // The journal is "client-<playerId>.txt" under the config folder's TrophyGuard
                    // directory.
                    Current.Journal = new ClientJournal(Path.Combine(Paths.ConfigPath, "TrophyGuard", "client-" + localId.ToString(CultureInfo.InvariantCulture) + ".txt"));
                }
                catch (Exception error) { Current.Failed = true; Plugin.Warn("Client journal unavailable; preserve it and its backup: " + error); }
            }
            if (Current.Failed) return false;
            if (Current.Write != null)
            {
                // While an append is still running, Ready returns false, which blocks Use,
                // Capture, Tick and Reply.
                if (!Current.Write.IsCompleted) return false;
                try { Current.Write.GetAwaiter().GetResult(); }
                catch (Exception error) { Current.Notice = null; Current.Failed = true; Plugin.Warn("Client journal write failed; no new inventory mutation: " + error); return false; }
                Current.Write = null;
            }
            try
            {
                // The checkpoint is how many journal entries the character has already applied; a
                // checkpoint beyond the journal's length latches the store as failed.
                long completed = ClientReplay.Checkpoint(player.m_customData);
                if (completed > Current.Journal.Count) throw new InvalidDataException("Client journal is older than the character. Restore the matching journal backup.");
                JournalInventory inventory = null;
                // Entries are numbered from 1. With checkpoint 3 and five entries, entries 4 and 5
                // are applied. A false from Apply stops without latching, so the next call
                // retries.
                for (long sequence = completed; sequence < Current.Journal.Count; sequence++)
                {
                    if (inventory == null) inventory = new JournalInventory(player.GetInventory());
                    if (!ClientReplay.Apply(Current.Journal.At(sequence + 1), player.m_customData, inventory)) return false;
                }
                if (Current.Notice != null)
                {
                    // The notice is shown as "tg_" + notice, for example "tg_limit", and only if
                    // it was queued in the current world. It is cleared either way.
                    if (Current.NoticeWorld == ZNet.instance.GetWorldUID()) Texts.Say("tg_" + Current.Notice);
                    Current.Notice = null;
                }
                return true;
            }
            catch (Exception error) { Current.Failed = true; Plugin.Warn("Client journal recovery stopped: " + error); return false; }
        }
        private static void Queue(string kind, string ticket, string notice = null)
        {
            // Records the notice and world, starts the append, and resets retryAt so the next Tick
            // resends at once.
            Current.Notice = notice; Current.NoticeWorld = ZNet.instance.GetWorldUID();
            Current.Write = Current.Journal.AppendAsync(Current.NoticeWorld, kind, ticket);
            retryAt = 0f;
        }
        private static bool TryPending(out OperationTicket ticket)
        {
            ticket = null;
            if (!Player.m_localPlayer || !ZNet.instance || !Player.m_localPlayer.m_customData.TryGetValue(Key, out string value)) return false;
            // The ticket is still set when its species is not in the catalog, but the result is
            // false and nothing is sent.
            ticket = OperationTicket.Decode(value); return Catalog.Find(ticket.Species) != null;
        }

        internal static void Use(Player player, Inventory inventory, ItemDrop.ItemData item, Species species)
        {
            if (player != Player.m_localPlayer || player.IsDead() || player.IsTeleporting() || !ZNet.instance || Network.Server == 0L) return;
            if (!Ready()) { Texts.Say("tg_journal"); return; }
            // Only items in the player's own inventory are accepted.
            inventory = inventory ?? player.GetInventory(); if (inventory != player.GetInventory() || !inventory.ContainsItem(item)) return;
            // Only one pending operation is allowed per character and world.
            if (player.m_customData.ContainsKey(Key)) { Texts.Say("tg_pending"); return; }
            string payload = "";
            // A resting bottle carries its state in the item's custom data. It must be bound to
            // this world and species, and its owner must grant access. A plain bottle leaves the
            // payload empty.
            if (item.m_dropPrefab.name == species.RestingName)
            {
                if (!item.m_customData.TryGetValue(BottleState.ItemKey, out payload)) { Texts.Say("tg_invalid_bottle"); return; }
                BottleState state;
                try { state = BottleState.Decode(payload); } catch (InvalidDataException) { Texts.Say("tg_invalid_bottle"); return; }
                if (state.World != ZNet.instance.GetWorldUID() || state.Species != species.Id) { Texts.Say("tg_bound_bottle"); return; }
                if (!Network.CanUse(state.Owner, player.GetPlayerID())) { Texts.Say(Network.AccessDeniedText); return; }
            }
            Vector3 point; if (!FindSpace(player, species, out point))
            { Texts.Say(species.WaterOnly ? "tg_water_position" : "tg_position"); return; }
            // Use removes no item itself; it only queues the "begin" entry carrying a fresh nonce,
            // the chosen point and the payload.
            string ticket = new OperationTicket(Guid.NewGuid().ToString("N"), species.Id, point.x, point.y, point.z, "spawn", payload).Encode(); Queue("begin", ticket);
            Texts.Say("tg_pending");
        }
        internal static void Capture(Guardian guardian)
        {
            Player player = Player.m_localPlayer;
            if (!player || player.IsDead() || player.IsTeleporting() || !guardian.Valid || !Network.CanUse(guardian.Owner, player.GetPlayerID()) || Network.Server == 0L) return;
            if (!Ready()) { Texts.Say("tg_journal"); return; }
            if (player.m_customData.ContainsKey(Key)) { Texts.Say("tg_pending"); return; }
            if (!Catalog.Ready) { Texts.Say("tg_unavailable"); return; }
            if (guardian.Capturing) { Texts.Say("tg_pending"); return; }
            // One empty slot is required up front for the filled bottle.
            Inventory inventory = player.GetInventory(); if (inventory.GetEmptySlots() < 1) { Texts.Say("tg_capture_space"); return; }
            ZDOID id = guardian.View.GetZDO().m_uid;
            OperationTicket ticket = new OperationTicket(Guid.NewGuid().ToString("N"), guardian.SpeciesId, 0f, 0f, 0f, "capture", Network.Source(id), Catalog.EmptyVial);
            // Checks that an empty vial can be consumed before anything is queued.
            if (!new JournalInventory(inventory).CanConsume(ticket)) { Texts.Say("tg_need_vial"); return; }
            Queue("begin", ticket.Encode());
            Texts.Say("tg_pending");
        }

        internal static void Tick()
        {
            if (!Player.m_localPlayer || !ZNet.instance || !Ready() || Time.unscaledTime < retryAt || Network.Server == 0L) return;
            retryAt = Time.unscaledTime + 5f;
            OperationTicket ticket; if (!TryPending(out ticket)) return;
            // Every retry sends the same nonce. A capture sends the source and payload, and a
            // spawn also sends the chosen point.
            if (ticket.Capture) ZRoutedRpc.instance.InvokeRoutedRPC(Network.Server, Network.CaptureRpc, ticket.Nonce, ticket.Species, ticket.Payload);
            else ZRoutedRpc.instance.InvokeRoutedRPC(Network.Server, Network.SpawnRpc, ticket.Nonce, ticket.Species, new Vector3(ticket.X, ticket.Y, ticket.Z), ticket.Payload);
        }
        internal static void Reply(long sender, string nonce, string code)
        {
            OperationTicket ticket; if (!Network.FromServer(sender) || !Ready() || !TryPending(out ticket) || ticket.Nonce != nonce) return;
            // "busy" leaves the ticket pending, so Tick sends it again.
            if (code == "busy") return;
            if (ticket.Capture && code.StartsWith("stored:", StringComparison.Ordinal))
            {
                BottleState state = BottleState.Decode(code.Substring(7));
                // A stored bottle is accepted only if it names the local player, this world and
                // the ticket's species; otherwise the reply is dropped and the ticket stays
                // pending.
                if (state.StoredBy != Player.m_localPlayer.GetPlayerID() || state.World != ZNet.instance.GetWorldUID() || state.Species != ticket.Species) return;
                Queue("stored", ticket.WithPayload(code.Substring(7)).Encode(), "stored");
                return;
            }
            // Unknown codes are ignored, which keeps the ticket pending for the next resend.
            if (code != "ok" && code != "limit" && code != "position" && code != "combat" && code != "gone" && code != "denied" && code != "used") return;
            // "ok" queues an "ok" entry and every other listed outcome queues a refund, with the
            // code as the notice.
            Player local = Player.m_localPlayer; Queue(code == "ok" ? "ok" : "refund", local.m_customData[Key], code);
        }

        private static bool FindSpace(Player player, Species species, out Vector3 point)
        {
            point = Vector3.zero; if (!species.Creature) return false;
            CapsuleCollider collider = species.Creature.GetComponent<CapsuleCollider>();
            float radius = collider ? collider.radius * species.Creature.transform.localScale.x : 0.5f;
            float height = collider ? collider.height * species.Creature.transform.localScale.y : 2f;
            // The radius is at least 0.35 and the height at least one diameter; without a collider
            // the defaults are 0.5 and 2.
            radius = Mathf.Max(0.35f, radius); height = Mathf.Max(radius * 2f, height);
            Vector3 center = collider ? Vector3.Scale(collider.center, species.Creature.transform.localScale) : Vector3.up * height * 0.5f;
            // The offset runs along the collider axis (0 = x, 1 = y, otherwise z) to the two
            // end-sphere centres of the capsule.
            Vector3 offset = (!collider || collider.direction == 1 ? Vector3.up : collider.direction == 0 ? Vector3.right : Vector3.forward) * Mathf.Max(0f, height * 0.5f - radius);
            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "character", "character_net", "character_ghost");
            for (int i = 0; i < 12; i++)
            {
                // Twelve directions 30° apart, starting at the player's facing. With radius 0.5
                // each candidate sits 3 m away.
                Vector3 candidate = player.transform.position + Quaternion.Euler(0f, i * 30f, 0f) * player.transform.forward * (2.5f + radius);
                // The ray starts 3 m above the candidate and reaches 7 m, or 50 m for water-only
                // species. A hit on a character is skipped.
                if (!Physics.Raycast(candidate + Vector3.up * 3f, Vector3.down, out RaycastHit hit, species.WaterOnly ? 50f : 7f, mask, QueryTriggerInteraction.Ignore) || hit.collider.GetComponentInParent<Character>()) continue;
                candidate.y = hit.point.y + 0.15f;
                if (species.WaterOnly)
                {
                    float surface;
                    if (!Habitat.TryWaterHeight(ZoneSystem.instance.m_waterLevel, hit.point.y, species.Creature.GetComponent<Character>().m_swimDepth, out surface)) continue;
                    candidate.y = surface;
                }
                else if (hit.normal.y < 0.75f || candidate.y < ZoneSystem.instance.m_waterLevel) continue;
                candidate.y += species.FlightHeight;
                // After the flight height is added, the spot must stay within 7 m of the player
                // and the capsule must not overlap anything in the mask.
                if (Vector3.Distance(candidate, player.transform.position) > 7f || Physics.CheckCapsule(candidate + center - offset, candidate + center + offset, radius, mask, QueryTriggerInteraction.Ignore)) continue;
                point = candidate; return true;
            }
            return false;
        }

        private sealed class JournalInventory : IJournalInventory
        {
            private readonly Inventory inventory;
            internal JournalInventory(Inventory inventory) { this.inventory = inventory; }
            /// <summary>
            /// A capture looks for the vial by prefab name. A spawn with a payload needs the item
            /// whose stored bottle data matches it exactly, and without a payload it needs the
            /// species' plain bottle.
            /// </summary>
            private ItemDrop.ItemData Find(OperationTicket ticket) { return inventory.GetAllItems().FirstOrDefault(i => i.m_stack > 0 && (
                ticket.Capture ? i.m_dropPrefab && i.m_dropPrefab.name == ticket.Vial :
                Catalog.FromItem(i)?.Id == ticket.Species && (ticket.Payload.Length > 0 ? (i.m_customData.TryGetValue(BottleState.ItemKey, out string stored) && stored == ticket.Payload) : i.m_dropPrefab.name == Catalog.Find(ticket.Species).BottleName))); }
            public bool CanConsume(OperationTicket ticket) { return Find(ticket) != null; }
            public bool Consume(OperationTicket ticket) { ItemDrop.ItemData item = Find(ticket); return item != null && inventory.RemoveItem(item, 1); }
            private static ItemDrop.ItemData Bottle(OperationTicket ticket, bool stored = false)
            {
                Species species = Catalog.Find(ticket.Species);
                if (species?.Bottle?.ItemDrop == null) return null;
                // The refunded item is the vial for a capture, the resting bottle when a payload
                // exists, and otherwise the plain bottle. Store always builds the bottle.
                GameObject prefab = ticket.Capture && !stored ? ObjectDB.instance?.GetItemPrefab(ticket.Vial)
                    : ticket.Payload.Length > 0 ? species.RestingBottle?.ItemPrefab : species.Bottle.ItemPrefab;
                if (!prefab) return null;
                ItemDrop.ItemData result = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                result.m_stack = 1; result.m_dropPrefab = prefab;
                // Stored and resting bottles get the payload written back, so Find can later match
                // them.
                if (stored || (!ticket.Capture && ticket.Payload.Length > 0)) result.m_customData[BottleState.ItemKey] = ticket.Payload;
                return result;
            }
            /// <summary>
            /// Items that do not stack need a free slot; stackable ones may also merge into an
            /// existing stack.
            /// </summary>
            private bool CanAdd(ItemDrop.ItemData item) { return item.m_shared.m_maxStackSize != 1 ? inventory.CanAddItem(item, -1) : inventory.GetEmptySlots() > 0; }
            public bool CanRefund(OperationTicket ticket) { ItemDrop.ItemData item = Bottle(ticket); return item != null && CanAdd(item); }
            public bool Refund(OperationTicket ticket) { ItemDrop.ItemData item = Bottle(ticket); return item != null && inventory.AddItem(item); }
            public bool CanStore(OperationTicket ticket) { ItemDrop.ItemData item = Bottle(ticket, true); return item != null && CanAdd(item); }
            public bool Store(OperationTicket ticket) { ItemDrop.ItemData item = Bottle(ticket, true); return item != null && inventory.AddItem(item); }
        }
    }
}
