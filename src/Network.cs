/*
 * Runs the guardian protocol over routed RPCs, with the server deciding every outcome: clients ask
 * it to summon a creature from the catalog or from a stored bottle, to capture a nearby guardian
 * into a bottle, to give a guardian an order, and to change who may share their guardians. The
 * server checks each request against the caller's synchronized character, then records the outcome
 * in a journal through an asynchronous write held in a Commit or AllyWrite. Only when Tick sees
 * that write finish does it destroy a captured source, push a created ZDO or send the reply. A
 * capture takes an extra hop: the server asks the peer that owns the creature's ZDO to prepare,
 * tracks that wait as a probe, and finishes when the owner answers. Tick has to run repeatedly,
 * because it re-registers handlers and resets all static state when the session or world changes,
 * and it drives retries, expiries and the periodic status and ally sync.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace TrophyGuard
{
    internal static class Network
    {
        /// <summary>
        /// Routed RPC names. A call only reaches a handler registered under exactly the same string
        /// on the receiving peer.
        /// </summary>
        internal const string CaptureRpc = "TG_Capture_v1";
        internal const string PrepareRpc = "TG_PrepareCapture_v1";
        internal const string PreparedRpc = "TG_CaptureReady_v1";
        internal const string CancelRpc = "TG_CancelCapture_v1";
        internal const string RecoverRpc = "TG_RecoverCapture_v1";
        internal const string SpawnRpc = "TG_Summon_v2";
        internal const string ReplyRpc = "TG_Reply_v1";
        internal const string OrderRpc = "TG_Order_v1";
        internal const string ApplyRpc = "TG_Apply_v1";
        /// <summary>
        /// The ZRoutedRpc instance the handlers were last registered on. SessionReady compares it
        /// with the current instance, so a replaced instance counts as not ready.
        /// </summary>
        private static ZRoutedRpc registered;
        /// <summary>
        /// Id of the current world. It is stamped into bottles and into the status and ally
        /// packets, so data from another world is rejected.
        /// </summary>
        private static long world;
        /// <summary>
        /// Server-side outcome journal. It stays null on clients and when loading failed, and then
        /// captures and summons answer "busy".
        /// </summary>
        private static Receipts receipts;
        private const string AllyRpc = "TG_AllySet_v1";
        private const string AllyReplyRpc = "TG_AllyReply_v2";
        private const string StatusRpc = "TG_Status_v2";
        private const string StatusReplyRpc = "TG_StatusReply_v1";
        private const string AlliesRpc = "TG_Allies_v1";
        /// <summary>
        /// Server-side ally journal. It stays null on clients or when it could not be opened, and
        /// then ally requests answer "storage".
        /// </summary>
        private static AllianceJournal alliances;
        /// <summary>
        /// Timers compared with Time.unscaledTime. Setting nextMapScan to 0 makes the next Status
        /// call rescan all ZDOs.
        /// </summary>
        private static float nextStatus;
        private static float nextAllyRetry;
        private static float nextMapScan;
        /// <summary>
        /// The client's pending ally change. allyNonce stays non-null until the matching reply
        /// arrives, and TickSharing resends the request every 3 seconds until then.
        /// </summary>
        private static string allyNonce;
        private static ZDOID allyTarget;
        private static bool allyDesired;
        /// <summary>
        /// Player ID the client's status state belongs to. When the local player changes, the
        /// pending request and the guardian map are reset.
        /// </summary>
        private static long statusPlayer;
        /// <summary>
        /// Capture handshakes waiting for the owning peer's PreparedRpc, keyed "playerID:nonce".
        /// </summary>
        private static readonly Dictionary<string, CaptureProbe> Probes = new Dictionary<string, CaptureProbe>();
        /// <summary>
        /// Guardians already bottled during this world session, keyed by Source text. Any further
        /// capture of the same source answers "gone", and Recover destroys it again.
        /// </summary>
        private static readonly Dictionary<string, BottleState> CapturedSources = new Dictionary<string, BottleState>();
        /// <summary>
        /// Harmony accessor to ZDOMan's private ID-to-ZDO dictionary, used to scan every loaded
        /// ZDO.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZDOMan, Dictionary<ZDOID, ZDO>> Objects =
            AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID");
        /// <summary>
        /// Tracks which routed RPC instance and which world the handlers were set up for. Its Start
        /// call decides whether Tick may proceed.
        /// </summary>
        private static readonly NetworkSession<ZRoutedRpc> Session = new NetworkSession<ZRoutedRpc>();
        /// <summary>
        /// Outcomes whose journal write is still in flight. A request with the same owner and nonce
        /// answers "busy" until CompleteWrites drains its entry.
        /// </summary>
        private static readonly List<Commit> Commits = new List<Commit>();
        /// <summary>
        /// Sender is the requesting peer, Owner its resolved player ID, and Authority the peer that
        /// owned the target ZDO when the prepare was sent. SentAt drives the 3-second resend guard
        /// and the 15-second expiry.
        /// </summary>
        private sealed class CaptureProbe
        {
            internal long Sender, Owner, Authority;
            internal string Nonce, Species;
            internal ZDOID Target;
            internal float SentAt;
        }
        /// <summary>
        /// One journaled outcome. Created is set for summons, Captured for captures, and
        /// BottleToken when a stored bottle is consumed.
        /// </summary>
        private sealed class Commit
        {
            internal long Sender, Owner;
            internal string Nonce, Outcome;
            internal ZDO Created, Captured;
            internal string BottleToken;
            internal System.Threading.Tasks.Task Write;
        }
        /// <summary>
        /// Formats a ZDOID as "user:id" with invariant digits. For example, user 123 and id 45 give
        /// "123:45", which TrySource parses back.
        /// </summary>
        internal static string Source(ZDOID id) =>
            id.UserID.ToString(CultureInfo.InvariantCulture) + ":" + id.ID.ToString(CultureInfo.InvariantCulture);
        /// <summary>
        /// Accepts exactly two colon-separated parts: a non-zero long and a non-zero unsigned id.
        /// NumberStyles.None rejects signs and whitespace in the id, so "5:-3" and "5: 3" fail. A
        /// null text is treated as an empty one.
        /// </summary>
        private static bool TrySource(string text, out ZDOID id)
        {
            id = ZDOID.None;
            string[] parts = (text ?? "").Split(':');
            if (parts.Length != 2 || !long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long user) ||
                user == 0 || !uint.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out uint value) || value == 0)
                return false;
            id = new ZDOID(user, value);
            return true;
        }
        /// <summary>
        /// Registers the capture handlers only. The prepare and cancel calls sent from this class
        /// are addressed to a ZDO, not to these handlers.
        /// </summary>
        private static void RegisterCaptures(ZRoutedRpc rpc)
        {
            rpc.Register<string, string, string>(CaptureRpc, Capture);
            rpc.Register<ZPackage>(PreparedRpc, Prepared);
            rpc.Register<ZDOID, string>(RecoverRpc, Recover);
        }
        /// <summary>
        /// After the journal loads, marks every journaled bottle's source as captured and destroys
        /// the source ZDO if it is still loaded, so a bottled creature cannot remain in the world
        /// next to its bottle.
        /// </summary>
        private static void RestoreCaptures()
        {
            foreach (BottleState state in receipts.Bottles())
            {
                ZDOID id = new ZDOID(state.SourceUser, state.SourceId);
                CapturedSources[Source(id)] = state;
                DestroyStored(ZDOMan.instance.GetZDO(id));
            }
        }
        /// <summary>
        /// Sets StoredKey before destroying the ZDO, so copies still held elsewhere fail the stored
        /// checks in Command, Status and Capture. It also forces a map rescan and takes ownership
        /// for this peer before destroying.
        /// </summary>
        private static void DestroyStored(ZDO zdo)
        {
            if (zdo == null) return;
            zdo.Set(Guardian.StoredKey, true);
            nextMapScan = 0f;
            zdo.SetOwner(ZNet.GetUID());
            ZDOMan.instance.DestroyZDO(zdo);
        }
        /// <summary>
        /// Clears CaptureKey only while it still holds this nonce, so a newer capture's mark is
        /// kept. The current ZDO owner is then told to cancel.
        /// </summary>
        private static void CancelCapture(ZDO zdo, string nonce)
        {
            if (zdo == null) return;
            if (zdo.GetString(Guardian.CaptureKey, "") == nonce) zdo.Set(Guardian.CaptureKey, "");
            long owner = zdo.GetOwner();
            if (owner != 0) registered.InvokeRoutedRPC(owner, zdo.m_uid, CancelRpc, nonce);
        }
        /// <summary>
        /// Server handler for a capture request. It validates the request, replays any journaled
        /// outcome, rejects requests for creatures that are gone, not usable, of the wrong species
        /// or out of range, then starts the prepare handshake with the peer that owns the
        /// creature's ZDO.
        /// </summary>
        private static void Capture(long sender, string nonce, string species, string source)
        {
            // Malformed requests are dropped without a reply: a nonce that is not 32 hex digits,
            // an unparsable source, an unknown species, or a caller without a valid character.
            if (!Guid.TryParseExact(nonce, "N", out _) || !TrySource(source, out ZDOID target) ||
                Catalog.Find(species) == null || !Caller(sender, out long owner, out ZDO character, out string name)) return;
            if (receipts == null) { Answer(sender, nonce, "busy"); return; }
            // Capture receipts use the key "Capture_" plus the species, so they never collide with
            // summon receipts for the same nonce.
            string receipt = receipts.Get(owner, nonce, "Capture_" + species);
            if (receipt != null)
            {
                // A retried request that already stored a bottle destroys the source again if it
                // still exists, then receives the same journaled reply.
                if (receipt.StartsWith("stored:", StringComparison.Ordinal))
                {
                    // Substring(7) skips the 7-character "stored:" prefix to reach the encoded
                    // bottle.
                    BottleState captured = BottleState.Decode(receipt.Substring(7));
                    DestroyStored(ZDOMan.instance.GetZDO(new ZDOID(captured.SourceUser, captured.SourceId)));
                }
                Answer(sender, nonce, receipt); return;
            }
            if (Commits.Any(c => c.Owner == owner && c.Nonce == nonce)) { Answer(sender, nonce, "busy"); return; }
            ZDO zdo = ZDOMan.instance.GetZDO(target);
            // "gone", "denied" and "position" are committed to the journal like any other outcome,
            // so a retry with the same nonce receives the same answer.
            if (zdo == null || zdo.GetBool(Guardian.StoredKey) || CapturedSources.ContainsKey(Source(target)))
            { CaptureResult(sender, owner, nonce, species, "gone"); return; }
            if (!CanUse(zdo.GetLong(Guardian.OwnerKey, 0L), owner) || zdo.GetPrefab() != Catalog.Find(species).CreatureHash)
            { CaptureResult(sender, owner, nonce, species, "denied"); return; }
            // The caller's character must be within 5 units of the creature.
            if (Vector3.Distance(character.GetPosition(), zdo.GetPosition()) > 5f)
            { CaptureResult(sender, owner, nonce, species, "position"); return; }
            // A probe with a different nonce or owner, or a capture commit for this ZDO, means
            // someone else is already capturing it.
            if (Probes.Values.Any(p => p.Target == target && (p.Nonce != nonce || p.Owner != owner)) ||
                Commits.Any(c => c.Captured == zdo)) { Answer(sender, nonce, "busy"); return; }
            long authority = zdo.GetOwner();
            // Without an owning peer there is no one to prepare the creature, so the client is
            // told "busy" and may retry.
            if (authority == 0) { Answer(sender, nonce, "busy"); return; }
            string probeKey = owner.ToString() + ":" + nonce;
            // A retry within 3 seconds of the last prepare for the same owner and nonce is ignored
            // without a reply. A later retry overwrites the probe, which restarts both the resend
            // guard and the 15-second expiry.
            if (Probes.TryGetValue(probeKey, out CaptureProbe probe) && Time.unscaledTime - probe.SentAt < 3f) return;
            Probes[probeKey] = new CaptureProbe { Sender = sender, Owner = owner, Authority = authority,
                Nonce = nonce, Species = species, Target = target, SentAt = Time.unscaledTime };
            registered.InvokeRoutedRPC(authority, target, PrepareRpc, nonce, owner);
        }
        /// <summary>
        /// Runs on the peer that owns the guardian's ZDO when the server's prepare arrives. It
        /// judges whether the capture may go ahead and sends the verdict with the guardian's health
        /// percentage and name.
        /// </summary>
        internal static void Prepare(Guardian guardian, long sender, string nonce, long owner)
        {
            if (!FromServer(sender) || !guardian.View.IsOwner() || !Guid.TryParseExact(nonce, "N", out _)) return;
            // Precedence: an invalid or unusable guardian gives "denied", a dead one "gone", one
            // that can be bottled "stored", and any other "combat".
            string result = guardian.Valid && CanUse(guardian.Owner, owner)
                ? guardian.Character.IsDead() ? "gone" : guardian.CanBottle() ? "stored" : "combat" : "denied";
            ZDO zdo = guardian.View.GetZDO();
            // Marking CaptureKey with the nonce makes Command refuse orders for this guardian
            // while the capture is pending, and the guardian stops moving.
            if (result == "stored") { zdo.Set(Guardian.CaptureKey, nonce); guardian.Ai.StopMoving(); }
            var packet = new ZPackage();
            packet.Write(nonce); packet.Write(zdo.m_uid); packet.Write(result);
            packet.Write(guardian.Character.GetHealthPercentage());
            packet.Write(zdo.GetString(Guardian.NameKey, ""));
            registered.InvokeRoutedRPC(Server, PreparedRpc, packet);
        }
        /// <summary>
        /// Server handler for the owner's prepare verdict. It matches the verdict to a probe by
        /// nonce, target and sending authority, then commits either the refusal or a new bottle.
        /// </summary>
        private static void Prepared(long sender, ZPackage packet)
        {
            if (!ZNet.instance.IsServer() || receipts == null) return;
            string nonce = packet.ReadString();
            ZDOID id = packet.ReadZDOID();
            string result = packet.ReadString();
            float health = packet.ReadSingle();
            string name = packet.ReadString();
            CaptureProbe probe = Probes.Values.FirstOrDefault(p => p.Nonce == nonce && p.Target == id && p.Authority == sender);
            if (probe == null) return;
            ZDO zdo = ZDOMan.instance.GetZDO(id);
            // The sender must still own the ZDO. Otherwise the probe is kept and later expires or
            // is resent.
            if (zdo == null || zdo.GetOwner() != sender) return;
            Probes.Remove(probe.Owner + ":" + nonce);
            if (result != "stored")
            {
                // Only the three codes Prepare can produce are committed. Any other code just ends
                // the probe without a reply.
                if (result == "combat" || result == "gone" || result == "denied") CaptureResult(probe.Sender, probe.Owner, nonce, probe.Species, result);
                return;
            }
            // Health must be finite and within (0, 1]. Otherwise the capture is cancelled without
            // a reply, and the client's retry starts a new prepare.
            if (!Rules.Finite(health) || health <= 0f || health > 1f) { CancelCapture(zdo, nonce); return; }
            // Access is checked again because alliances may have changed while the server waited
            // for the owner.
            if (!CanUse(zdo.GetLong(Guardian.OwnerKey, 0L), probe.Owner))
            { CancelCapture(zdo, nonce); CaptureResult(probe.Sender, probe.Owner, nonce, probe.Species, "denied"); return; }
            zdo.Set(Guardian.CaptureKey, nonce);
            // The bottle gets a fresh token and records the world, the guardian's owner and owner
            // name, the capture time in UTC ticks, the source ZDOID and the capturing player.
            BottleState bottle = new BottleState(Guid.NewGuid().ToString("N"), probe.Species,
                Rules.CleanName(name), zdo.GetLong(Guardian.OwnerKey, 0L), world, health,
                DateTime.UtcNow.Ticks, id.UserID, id.ID, Rules.CleanName(zdo.GetString(Guardian.OwnerNameKey, "")), probe.Owner, 2);
            CaptureResult(probe.Sender, probe.Owner, nonce, probe.Species, "stored:" + bottle.Encode(), zdo);
        }
        /// <summary>
        /// Queues a journaled capture outcome. A captured ZDO is passed only for a successful
        /// store, so that CompleteWrites destroys the source after the write has persisted.
        /// </summary>
        private static void CaptureResult(long sender, long owner, string nonce, string species, string code, ZDO captured = null)
        {
            Commits.Add(new Commit { Sender = sender, Owner = owner, Nonce = nonce, Outcome = code, Captured = captured,
                Write = receipts.PutAsync(owner, nonce, "Capture_" + species, code) });
        }
        /// <summary>
        /// Probes older than 15 seconds are dropped and their capture mark cancelled. ToArray
        /// copies the matches first so removing entries is allowed during the loop.
        /// </summary>
        private static void ExpireProbes()
        {
            foreach (KeyValuePair<string, CaptureProbe> probe in Probes.Where(p => Time.unscaledTime - p.Value.SentAt >= 15f).ToArray())
            {
                Probes.Remove(probe.Key);
                CancelCapture(ZDOMan.instance.GetZDO(probe.Value.Target), probe.Value.Nonce);
            }
        }
        /// <summary>
        /// Sent by a guardian's owner to ask the server what to do with its pending capture mark.
        /// </summary>
        internal static void RecoverGuardian(Guardian guardian)
        {
            if (Server != 0 && registered != null) registered.InvokeRoutedRPC(Server, RecoverRpc,
                guardian.View.GetZDO().m_uid, guardian.View.GetZDO().GetString(Guardian.CaptureKey, ""));
        }
        /// <summary>
        /// Server handler for a recovery request. If the source was already bottled it is destroyed
        /// again. A pending commit or a probe younger than 15 seconds leaves the mark in place.
        /// Otherwise any stale probe is dropped and the capture is cancelled.
        /// </summary>
        private static void Recover(long sender, ZDOID id, string nonce)
        {
            if (!ZNet.instance.IsServer() || receipts == null) return;
            ZDO zdo = ZDOMan.instance.GetZDO(id);
            if (zdo == null || zdo.GetOwner() != sender) return;
            if (CapturedSources.ContainsKey(Source(id))) { DestroyStored(zdo); return; }
            if (Commits.Any(c => c.Captured == zdo)) return;
            CaptureProbe probe = Probes.Values.FirstOrDefault(p => p.Target == id);
            if (probe != null)
            {
                if (Time.unscaledTime - probe.SentAt < 15f) return;
                Probes.Remove(probe.Owner + ":" + probe.Nonce);
            }
            CancelCapture(zdo, nonce);
        }
        /// <summary>
        /// On the server this is the local UID, on a client the server peer's UID, and 0 when there
        /// is no ZNet or server peer. Callers treat 0 as "cannot send".
        /// </summary>
        internal static long Server => ZNet.instance ? ZNet.instance.IsServer() ? ZNet.GetUID() :
            ZNet.instance.GetServerPeer()?.m_uid ?? 0L : 0L;
        /// <summary>
        /// Also false when ZRoutedRpc.instance was replaced after registration, so no RPC goes out
        /// on an instance without handlers.
        /// </summary>
        internal static bool SessionReady => Session.Ready && ZNet.instance && ReferenceEquals(registered, ZRoutedRpc.instance);
        /// <summary>
        /// True only for messages from the current server while the session is ready.
        /// </summary>
        internal static bool FromServer(long sender) => SessionReady && sender == Server;
        /// <summary>
        /// Per-tick driver. It stops unless the session, world and connection are ready;
        /// Session.Start runs RegisterHandlers and EnterWorld when needed. It then finishes
        /// completed writes, expires probes and runs the sharing sync.
        /// </summary>
        internal static void Tick()
        {
            ZNet network = ZNet.instance;
            long? currentWorld = network ? network.GetWorld()?.m_uid : null;
            bool ready = network && ZDOMan.instance != null && (network.IsServer() || network.GetServerPeer() != null);
            if (!Session.Start(ZRoutedRpc.instance, currentWorld, ready, RegisterHandlers, EnterWorld)) return;
            registered = ZRoutedRpc.instance;
            CompleteWrites();
            ExpireProbes();
            TickSharing();
        }
        private static void RegisterHandlers(ZRoutedRpc rpc)
        {
            rpc.Register<string, string, Vector3, string>(SpawnRpc, Spawn);
            rpc.Register<string, string>(ReplyRpc, Summoning.Reply);
            rpc.Register<ZDOID, int, string>(OrderRpc, Command);
            RegisterCaptures(rpc);
            RegisterSharing(rpc);
        }
        /// <summary>
        /// Clears every piece of per-world state before anything is loaded, so no probe, commit or
        /// alliance from a previous world survives.
        /// </summary>
        private static void EnterWorld(long worldId)
        {
            world = worldId; receipts = null; Commits.Clear(); Guardian.KnownIds.Clear();
            Probes.Clear(); CapturedSources.Clear(); ResetSharing();
            if (ZNet.instance.IsServer())
            {
                try
                {
                    // The journal lives under the configuration folder with one file per world id.
                    // If reading fails, receipts stays null and captures and summons answer
                    // "busy".
                    receipts = new Receipts(Path.Combine(BepInEx.Paths.ConfigPath, "TrophyGuard", "summons-" + world + ".txt"));
                    RestoreCaptures();
                }
                catch (Exception error) { Plugin.Warn("Summoning disabled: cannot read journal. Preserve the file and repair it: " + error); }
            }
            Plugin.Info("Guardian network ready (" + (ZNet.instance.IsServer() ? "server" : "client") + ").");
        }
        /// <summary>
        /// Walks backwards so RemoveAt keeps the remaining indexes valid. Only writes that have
        /// completed are handled, each exactly once.
        /// </summary>
        private static void CompleteWrites()
        {
            for (int index = Commits.Count - 1; index >= 0; index--)
            {
                Commit commit = Commits[index];
                if (!commit.Write.IsCompleted) continue;
                Commits.RemoveAt(index);
                bool persisted = false;
                try
                {
                    // GetResult throws if the write failed, so persisted is set only after a
                    // successful write. Side effects follow only a successful write.
                    commit.Write.GetAwaiter().GetResult(); persisted = true;
                    if (commit.Captured != null)
                    {
                        // The outcome is decoded again for its bottle. Capture commits with a ZDO
                        // always carry a "stored:" code.
                        BottleState state = BottleState.Decode(commit.Outcome.Substring(7));
                        CapturedSources[Source(commit.Captured.m_uid)] = state;
                        DestroyStored(commit.Captured);
                    }
                    // Pushes the new creature's ZDO to the requester right away so it can see the
                    // summon before the reply.
                    if (commit.Created != null) ZDOMan.instance.ForceSendZDO(commit.Sender, commit.Created.m_uid);
                    Answer(commit.Sender, commit.Nonce, commit.Outcome);
                }
                catch (Exception error)
                {
                    // On failure, a consumed bottle is released again where the journal allows it.
                    // The created creature is removed only if the write did not persist, the
                    // release did not succeed, and the creature still exists.
                    bool released = !string.IsNullOrEmpty(commit.BottleToken) &&
                        receipts.ReleaseResult(commit.BottleToken, commit.Owner, commit.Nonce) == "ok";
                    if (!persisted && !released && commit.Created != null && ZDOMan.instance.GetZDO(commit.Created.m_uid) != null)
                        ZDOMan.instance.DestroyZDO(commit.Created);
                    // A failed capture write also cancels the capture mark so the guardian becomes
                    // free again. The client receives "busy" and may retry with the same nonce.
                    if (!persisted && commit.Captured != null) CancelCapture(commit.Captured, commit.Nonce);
                    Plugin.Warn("Server summon journal write failed; request retained: " + error);
                    Answer(commit.Sender, commit.Nonce, "busy");
                }
            }
        }
        /// <summary>
        /// An "ok" outcome journals the spawn together with the bottle token, and other outcomes
        /// journal just the code.
        /// </summary>
        private static void BeginCommit(long sender, long owner, string nonce, string species, string outcome,
            ZDO created = null, string token = "")
        {
            Commits.Add(new Commit { Sender = sender, Owner = owner, Nonce = nonce, Outcome = outcome, Created = created,
                BottleToken = token, Write = outcome == "ok" ? receipts.PutSpawnAsync(owner, nonce, species, token)
                    : receipts.PutAsync(owner, nonce, species, outcome) });
        }
        /// <summary>
        /// Resolves a sender into a player ID, character ZDO and name, on the server only. The host
        /// uses its local player. A remote peer must be ready and have a character ZDO of the
        /// player prefab. The method succeeds only when the character's stored player ID equals the
        /// resolved owner.
        /// </summary>
        private static bool Caller(long sender, out long owner, out ZDO character, out string name)
        {
            owner = 0; character = null; name = "";
            if (!ZNet.instance || !ZNet.instance.IsServer()) return false;
            if (sender == ZNet.GetUID() && Player.m_localPlayer)
            {
                owner = Player.m_localPlayer.GetPlayerID();
                name = Player.m_localPlayer.GetPlayerName();
                character = ZDOMan.instance.GetZDO(Player.m_localPlayer.GetZDOID());
            }
            else
            {
                ZNetPeer peer = ZNet.instance.GetPeer(sender);
                if (peer == null || !peer.IsReady()) return false;
                name = peer.m_playerName;
                character = ZDOMan.instance.GetZDO(peer.m_characterID);
                if (character == null || !Game.instance || !Game.instance.m_playerPrefab ||
                    character.GetPrefab() != Game.instance.m_playerPrefab.name.GetStableHashCode()) return false;
                owner = PlayerIdentity.Resolve(sender, character.GetOwner(), character.GetLong(ZDOVars.s_playerID, 0L));
            }
            // For example, if the character ZDO stores player ID 0 or an ID different from the
            // resolved owner, the caller is rejected.
            return owner != 0 && character != null && character.GetLong(ZDOVars.s_playerID, 0L) == owner;
        }
        private static void Answer(long sender, string nonce, string code) { registered.InvokeRoutedRPC(sender, ReplyRpc, nonce, code); }
        /// <summary>
        /// Server handler for a summon request. The payload is empty for a fresh creature, or an
        /// encoded bottle to release. Every decided outcome is committed to the journal, and
        /// temporary conditions answer "busy".
        /// </summary>
        private static void Spawn(long sender, string nonce, string speciesId, Vector3 position, string payload)
        {
            if (!ZNet.instance.IsServer() || nonce == null || !Guid.TryParseExact(nonce, "N", out _)) return;
            Species species = Catalog.Find(speciesId);
            if (species == null || !species.Creature || !Caller(sender, out long owner, out ZDO characterZdo, out string ownerName)) return;
            if (receipts == null) { Answer(sender, nonce, "busy"); return; }
            if (Commits.Any(c => c.Owner == owner && c.Nonce == nonce)) { Answer(sender, nonce, "busy"); return; }
            string duplicate = receipts.Get(owner, nonce, speciesId);
            // A journaled outcome for this owner, nonce and species is replayed as it stands.
            if (duplicate != null) { Answer(sender, nonce, duplicate); return; }
            BottleState resting = null;
            if (!string.IsNullOrEmpty(payload))
            {
                try
                {
                    BottleState captured = BottleState.Decode(payload);
                    resting = receipts.Bottle(captured.Token);
                    // The payload must match the journaled bottle exactly, including its world and
                    // species. A tampered or foreign bottle is journaled as "denied".
                    if (resting == null || resting.Encode() != payload || resting.World != world || resting.Species != speciesId)
                    {
                        BeginCommit(sender, owner, nonce, speciesId, "denied"); return;
                    }
                }
                catch (InvalidDataException)
                {
                    BeginCommit(sender, owner, nonce, speciesId, "denied"); return;
                }
                // Results of the release check: "used" is journaled as used; a bottle already in
                // flight answers "busy"; any other non-null result is journaled as "ok" without
                // creating a creature; and null means a fresh release, which still needs access to
                // the bottle's owner.
                string release = receipts.ReleaseResult(resting.Token, owner, nonce);
                if (release == "used") { BeginCommit(sender, owner, nonce, speciesId, "used"); return; }
                if (Commits.Any(c => c.BottleToken == resting.Token)) { Answer(sender, nonce, "busy"); return; }
                if (release != null) { BeginCommit(sender, owner, nonce, speciesId, "ok", token: resting.Token); return; }
                if (!CanUse(resting.Owner, owner)) { BeginCommit(sender, owner, nonce, speciesId, "denied"); return; }
            }
            ZDO created = null;
            try
            {
                long originalOwner = resting?.Owner ?? owner;
                // Lazy query over all loaded ZDOs owned by the original owner. It is evaluated
                // inside ExistingOutcome.
                IEnumerable<GuardianRecord> owned = Objects(ZDOMan.instance).Values.Where(z => z.GetLong(Guardian.OwnerKey, 0L) == originalOwner)
                    .Select(z => new GuardianRecord { Owner = z.GetLong(Guardian.OwnerKey, 0L),
                        Requester = z.GetLong(Guardian.RequesterKey, z.GetLong(Guardian.OwnerKey, 0L)),
                        Request = z.GetString(Guardian.RequestKey, ""),
                        Alive = !z.GetBool(Guardian.StoredKey, false) && z.GetFloat(ZDOVars.s_health, 1f) > 0f });
                // The position must be finite and within 8 units of the caller's character.
                bool validPosition = Rules.Finite(position.x) && Rules.Finite(position.y) && Rules.Finite(position.z)
                    && Vector3.Distance(characterZdo.GetPosition(), position) <= 8f;
                // When an earlier request already settled this nonce among the owner's guardians,
                // that code is journaled instead of spawning a second creature.
                string replay = SummonRules.ExistingOutcome(owned, originalOwner, nonce, validPosition, owner);
                if (replay != null) { BeginCommit(sender, owner, nonce, speciesId, replay, token: resting?.Token ?? ""); return; }
                var prefab = species.CreatureHash;
                created = ZDOMan.instance.CreateNewZDO(position, prefab);
                created.Persistent = true; created.SetPrefab(prefab); created.SetType(ZDO.ObjectType.Prioritized);
                created.SetRotation(Quaternion.identity);
                created.Set(Guardian.OwnerKey, originalOwner);
                // Owner name: the caller's own cleaned name when the caller is the owner;
                // otherwise the name stored in the bottle; failing that, the owner's online player
                // name or the owner ID as text.
                string resolvedName = resting?.OwnerName ?? "";
                if (originalOwner == owner) resolvedName = Rules.CleanName(ownerName);
                else if (resolvedName.Length == 0)
                {
                    Player ownerPlayer = Player.GetPlayer(originalOwner);
                    resolvedName = ownerPlayer ? Rules.CleanName(ownerPlayer.GetPlayerName()) : originalOwner.ToString(CultureInfo.InvariantCulture);
                }
                created.Set(Guardian.OwnerNameKey, resolvedName);
                created.Set(Guardian.RequesterKey, owner);
                created.Set(Guardian.RequestKey, nonce);
                created.Set(Guardian.OrderKey, 0);
                created.Set(Guardian.CenterKey, position);
                created.Set(Guardian.RadiusKey, 2);
                created.Set(Guardian.FollowKey, characterZdo.m_uid);
                created.Set(Guardian.FollowPlayerKey, owner);
                created.Set(ZDOVars.s_tamed, true);
                created.Set(ZDOVars.s_level, 1);
                float maxHealth = species.Creature.GetComponent<Character>().m_health;
                created.Set(ZDOVars.s_maxHealth, maxHealth);
                // Health is the species' maximum multiplied by the bottle's health factor at the
                // current time, or full health for a fresh summon.
                created.Set(ZDOVars.s_health, maxHealth * (resting?.HealthAt(DateTime.UtcNow.Ticks) ?? 1f));
                if (resting != null) created.Set(Guardian.NameKey, resting.Name);
                nextMapScan = 0f;
                BeginCommit(sender, owner, nonce, speciesId, "ok", created, resting?.Token ?? "");
            }
            catch (Exception error)
            {
                // The creature is removed only when no receipt was recorded. The client receives
                // "busy" and may retry.
                if (created != null && receipts.Get(owner, nonce, speciesId) == null) ZDOMan.instance.DestroyZDO(created);
                Plugin.Warn("Summon transaction retained for retry: " + error);
                Answer(sender, nonce, "busy");
            }
        }
        /// <summary>
        /// Client side of orders. The server re-checks access, range and state before forwarding.
        /// </summary>
        internal static void SendCommand(Guardian guardian, int action, string value = "")
        {
            if (!SessionReady || Server == 0) return;
            registered.InvokeRoutedRPC(Server, OrderRpc, guardian.View.GetZDO().m_uid, action, value);
        }
        /// <summary>
        /// Server handler for an order. Actions 0 to 2 and text up to 128 characters are accepted.
        /// The guardian must be usable by the caller, not stored, not being captured and within 5
        /// units, and the caller must be alive.
        /// </summary>
        private static void Command(long sender, ZDOID target, int action, string text)
        {
            if (!Caller(sender, out long owner, out ZDO character, out _) || action < 0 || action > 2 || (text?.Length ?? 0) > 128) return;
            ZDO zdo = ZDOMan.instance.GetZDO(target);
            if (zdo == null || !CanUse(zdo.GetLong(Guardian.OwnerKey, 0L), owner) || zdo.GetBool(Guardian.StoredKey) ||
                zdo.GetString(Guardian.CaptureKey, "").Length > 0 || Vector3.Distance(character.GetPosition(), zdo.GetPosition()) > 5f ||
                character.GetFloat(ZDOVars.s_health, 1f) <= 0f) return;
            var packet = new ZPackage();
            packet.Write(owner); packet.Write(character.m_uid); packet.Write(action);
            packet.Write(character.GetPosition()); packet.Write(Rules.CleanName(text));
            long authority = zdo.GetOwner();
            // A ZDO without an owner is claimed by the server, so the order is applied locally.
            if (authority == 0) { zdo.SetOwner(ZNet.GetUID()); authority = ZNet.GetUID(); }
            registered.InvokeRoutedRPC(authority, target, ApplyRpc, packet);
        }
        /// <summary>
        /// On the server this needs the ally journal. On a client it needs the replicated
        /// permissions to have a revision of zero or more.
        /// </summary>
        internal static bool AlliesReady => SessionReady && (ZNet.instance.IsServer() ? alliances != null : clientAlliances.Revision >= 0);
        internal static string AccessDeniedText => AllianceValidation.DeniedMessage(AlliesReady);
        /// <summary>
        /// The owner always has access. Allies count only once permissions are ready, which keeps
        /// allied players locked out on a client until its first sync.
        /// </summary>
        internal static bool CanUse(long owner, long actor) => owner != 0 && actor != 0 && (owner == actor ||
            (AlliesReady && (ZNet.instance.IsServer() ? alliances.Allows(owner, actor) : clientAlliances.Allows(owner, actor))));
        private static AllianceReplica clientAlliances = new AllianceReplica();
        private static readonly List<AllyWrite> AllyWrites = new List<AllyWrite>();
        /// <summary>
        /// Cached server scan of ZDOs that have a guardian owner, refreshed at most every 3 seconds
        /// unless nextMapScan is reset.
        /// </summary>
        private static ZDO[] mapGuardians = Array.Empty<ZDO>();
        private sealed class AllyWrite
        {
            internal long Sender, Owner;
            internal string Nonce;
            internal bool Allowed;
            internal System.Threading.Tasks.Task Write;
        }
        private static void RegisterSharing(ZRoutedRpc rpc)
        {
            rpc.Register<ZDOID, string, bool>(AllyRpc, SetAlly);
            rpc.Register<string, string, bool>(AllyReplyRpc, AllyReply);
            rpc.Register<int>(StatusRpc, Status);
            rpc.Register<ZPackage>(StatusReplyRpc, StatusReply);
            rpc.Register<ZPackage>(AlliesRpc, AlliesReply);
        }
        /// <summary>
        /// Per-world sharing reset. The server reopens its allies journal, and when that fails,
        /// sharing stays disabled and requests answer "storage".
        /// </summary>
        private static void ResetSharing()
        {
            alliances = null; clientAlliances = new AllianceReplica(); AllyWrites.Clear(); allyNonce = null;
            nextStatus = 0f; nextMapScan = 0f; statusPlayer = 0L; mapGuardians = Array.Empty<ZDO>(); GuardianMap.Clear();
            if (ZNet.instance.IsServer())
            {
                try { alliances = new AllianceJournal(Path.Combine(BepInEx.Paths.ConfigPath, "TrophyGuard", "allies-" + world + ".txt")); }
                catch (Exception error) { Plugin.Warn("Shared access disabled; preserve the allies journal: " + error); }
            }
        }
        /// <summary>
        /// Client request to flip whether the target may use the local player's guardians. Only one
        /// request may be pending. nextAllyRetry is reset so that TickSharing sends it right away.
        /// </summary>
        internal static void ToggleAlly(Player target)
        {
            if (!Player.m_localPlayer || !target || target == Player.m_localPlayer || Server == 0) return;
            if (!AlliesReady) { Texts.Say("tg_allies_loading"); return; } if (allyNonce != null) { Texts.Say("tg_pending"); return; }
            allyDesired = !CanUse(Player.m_localPlayer.GetPlayerID(), target.GetPlayerID()); allyTarget = target.GetZDOID();
            allyNonce = Guid.NewGuid().ToString("N"); nextAllyRetry = 0f;
        }
        /// <summary>
        /// The server part drains completed ally writes; on success it sends the new snapshot to
        /// every peer (target 0) and forces a map rescan. The client part polls status every 3
        /// seconds and resends a pending ally request.
        /// </summary>
        private static void TickSharing()
        {
            for (int index = AllyWrites.Count - 1; index >= 0; index--)
            {
                AllyWrite write = AllyWrites[index]; if (!write.Write.IsCompleted) continue; AllyWrites.RemoveAt(index);
                bool persisted = false; try { write.Write.GetAwaiter().GetResult(); persisted = true; }
                catch (Exception error) { Plugin.Warn("Ally change was not committed: " + error); }
                if (persisted) { registered.InvokeRoutedRPC(0L, AlliesRpc, AlliesPacket()); nextMapScan = 0f; }
                ReplyAlly(write.Sender, write.Nonce, persisted ? "ok" : "storage", write.Allowed);
            }
            Player player = Player.m_localPlayer; if (!player || player.GetPlayerID() == 0 || Server == 0) return;
            // A different local player means a different identity, so the pending request and the
            // map are dropped and status is requested again.
            if (statusPlayer != player.GetPlayerID()) { statusPlayer = player.GetPlayerID(); allyNonce = null; nextStatus = 0f; GuardianMap.Clear(); }
            if (Time.unscaledTime >= nextStatus) { nextStatus = Time.unscaledTime + 3f; registered.InvokeRoutedRPC(Server, StatusRpc, clientAlliances.Revision); }
            if (allyNonce != null && Time.unscaledTime >= nextAllyRetry)
            { nextAllyRetry = Time.unscaledTime + 3f; registered.InvokeRoutedRPC(Server, AllyRpc, allyTarget, allyNonce, allyDesired); }
        }
        /// <summary>
        /// Server handler for an ally change. It validates the caller and the target character,
        /// replays journaled requests, and queues at most one journal write per owner at a time.
        /// </summary>
        private static void SetAlly(long sender, ZDOID target, string nonce, bool enabled)
        {
            if (!ZNet.instance || !ZNet.instance.IsServer() || !Guid.TryParseExact(nonce, "N", out _)) return;
            if (!Caller(sender, out long owner, out ZDO actor, out _)) { Plugin.Warn("Ally request rejected: sender has no synchronized player character."); ReplyAlly(sender, nonce, "unavailable", enabled); return; }
            if (alliances == null) { ReplyAlly(sender, nonce, "storage", enabled); return; }
            // A duplicate of a write in flight gets no reply now; the reply is sent when that
            // write completes.
            if (AllyWrites.Any(p => p.Owner == owner && p.Nonce == nonce)) return;
            if (alliances.HasRequest(owner, nonce)) { ReplyAlly(sender, nonce, "ok", enabled); return; }
            ZDO player = ZDOMan.instance.GetZDO(target); long playerId = player?.GetLong(ZDOVars.s_playerID, 0L) ?? 0L;
            // The target ZDO's owning peer must itself resolve to the same player ID and character
            // ID, so the request applies to a real, connected player.
            bool ownedCharacter = player != null && Caller(player.GetOwner(), out long playerAccount, out ZDO playerCharacter, out _) &&
                playerAccount == playerId && playerCharacter.m_uid == target;
            string denied = AllianceValidation.Check(owner, playerId, ownedCharacter, player == null ? float.PositiveInfinity : Vector3.Distance(actor.GetPosition(), player.GetPosition()), actor.GetFloat(ZDOVars.s_health, 1f));
            if (denied != "ok") { Plugin.Warn("Ally request rejected: " + denied + (denied == "unavailable" ? " (target identity, connection or character state)." : ".")); ReplyAlly(sender, nonce, denied, enabled); return; }
            // Another change by this owner is in flight, so the request is ignored and the
            // client's retry arrives again 3 seconds later.
            if (AllyWrites.Any(p => p.Owner == owner)) return;
            AllyWrites.Add(new AllyWrite { Sender = sender, Owner = owner, Nonce = nonce, Allowed = enabled,
                Write = alliances.SetAsync(owner, playerId, nonce, enabled) });
        }
        private static void ReplyAlly(long sender, string nonce, string result, bool enabled)
        { registered.InvokeRoutedRPC(sender, AllyReplyRpc, nonce, result, enabled); }
        /// <summary>
        /// Only the reply to the client's current nonce is accepted. It clears the pending request
        /// and forces a status refresh.
        /// </summary>
        private static void AllyReply(long sender, string nonce, string result, bool enabled)
        {
            if (!FromServer(sender) || nonce != allyNonce) return; allyNonce = null; nextStatus = 0f;
            Texts.Say(result == "ok" ? (enabled ? "tg_ally_added" : "tg_ally_removed") : result == "distance" ? "tg_ally_too_far" :
                result == "unavailable" ? "tg_ally_unavailable" : "tg_ally_failed");
        }
        /// <summary>
        /// Returns null when the journal has nothing to send for the known revision, and Status
        /// then sends nothing.
        /// </summary>
        private static ZPackage AlliesPacket(int knownRevision = -1)
        {
            string data = alliances.Snapshot(out int rev, knownRevision); if (data == null) return null;
            var packet = new ZPackage(); packet.Write(world); packet.Write(rev); packet.Write(data); return packet;
        }
        /// <summary>
        /// Rejects packets from another world and revisions that are not newer than the current
        /// one, so older snapshots never overwrite newer ones.
        /// </summary>
        private static void AlliesReply(long sender, ZPackage packet)
        {
            if (!FromServer(sender) || packet.ReadLong() != world) return;
            int rev = packet.ReadInt(); if (rev < 0 || rev <= clientAlliances.Revision) return;
            bool first = clientAlliances.Revision < 0;
            if (!clientAlliances.Apply(rev, packet.ReadString())) return;
            if (first) Plugin.Info("Ally permissions synchronized."); GuardianMap.Prune();
        }
        /// <summary>
        /// Server handler for the client's periodic poll. It sends changed permissions, then lists
        /// the live, unstored guardians the caller may use.
        /// </summary>
        private static void Status(long sender, int knownRevision)
        {
            if (!Caller(sender, out long actor, out _, out _)) return;
            if (alliances != null) { ZPackage changed = AlliesPacket(knownRevision); if (changed != null) registered.InvokeRoutedRPC(sender, AlliesRpc, changed); }
            if (Time.unscaledTime >= nextMapScan) { nextMapScan = Time.unscaledTime + 3f; mapGuardians = Objects(ZDOMan.instance).Values.Where(z => z.GetLong(Guardian.OwnerKey,0L) != 0).ToArray(); }
            // GetZDO returning this same instance filters out cached ZDOs that have since been
            // destroyed or replaced.
            ZDO[] owned = mapGuardians.Where(z => ZDOMan.instance.GetZDO(z.m_uid) == z && !z.GetBool(Guardian.StoredKey) && z.GetFloat(ZDOVars.s_health,1f) > 0f && CanUse(z.GetLong(Guardian.OwnerKey,0L),actor)).ToArray();
            // Layout: world, actor, count, then for each guardian its ZDOID, owner, position,
            // cleaned name and species id ("" when the prefab is unknown).
            var packet = new ZPackage(); packet.Write(world); packet.Write(actor); packet.Write(owned.Length);
            foreach (ZDO guardian in owned)
            { packet.Write(guardian.m_uid); packet.Write(guardian.GetLong(Guardian.OwnerKey,0L)); packet.Write(guardian.GetPosition());
              packet.Write(Rules.CleanName(guardian.GetString(Guardian.NameKey,""))); packet.Write(Catalog.FromPrefab(guardian.GetPrefab())?.Id ?? ""); }
            registered.InvokeRoutedRPC(sender, StatusReplyRpc, packet);
        }
        /// <summary>
        /// A reply is accepted only from the server, for the current world and the current local
        /// player.
        /// </summary>
        private static void StatusReply(long sender, ZPackage packet)
        {
            if(!FromServer(sender) || !Player.m_localPlayer || packet.ReadLong()!=world || packet.ReadLong()!=Player.m_localPlayer.GetPlayerID()) return;
            GuardianMap.Receive(packet);
        }
    }
}
