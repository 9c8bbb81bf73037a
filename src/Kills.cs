/*
 * Credits monster kills to kill notices across machines. Two Harmony patches write on the
 * creature's ZDO the player it follows and the player whose ability spawned it, so any peer can
 * read them. On death, the machine that owns the creature resolves the credited player from the
 * last hit, collects every player within ShareRange and adds the credited one. The OnDeath postfix
 * then counts the kill locally or sends the prefab name by routed RPC. Credit increases the
 * progress stored on matching notices in the local player's inventory. Update must be called
 * repeatedly so the RPC is registered on each new routed-RPC manager.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using QuestHeim.Shared;
using UnityEngine;

namespace QuestHeim
{
    /// Counting monsters on a kill notice. The machine that owns the dying creature works out who killed
    /// it, and every player close by - the killer among them - has the kill counted on the notices they
    /// carry, locally or through a routed RPC.
    ///
    /// A minion carries its summoner on its ZDO; one that only follows carries its leader; and a tame has
    /// neither, only a name, so that one is guessed - and only when there is one candidate.
    internal static class Kills
    {
        /// <summary>
        /// Handlers are stored under the stable hash of this name.
        /// </summary>
        private const string Rpc = "QuestHeim_Kill";
        /// <summary>
        /// Progress is kept as decimal text in the notice item's custom data.
        /// </summary>
        private const string KeyProgress = "QuestHeim.progress";
        private static readonly int SummonerKey = "QuestHeim.summoner".GetStableHashCode();
        private static readonly int LeaderKey = "QuestHeim.leader".GetStableHashCode();
        /// <summary>
        /// Gives read access to the private m_lastHit field, which holds the hit that killed the
        /// creature.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, HitData> LastHit = AccessTools.FieldRefAccess<Character, HitData>("m_lastHit");
        /// <summary>
        /// The handler dictionary itself, so an entry under the RPC's hash can be removed before
        /// registering.
        /// </summary>
        private static readonly FieldInfo FunctionsField = AccessTools.Field(typeof(ZRoutedRpc), "m_functions");
        /// <summary>
        /// The manager the handler was last registered with. It lets Update notice when a new
        /// manager has been created.
        /// </summary>
        private static ZRoutedRpc _registeredWith;
        /// <summary>
        /// Radius in world units around the dead creature; players inside it share the kill.
        /// </summary>
        private const float ShareRange = 30;

        /// Who a minion's kills are for: the player it follows, when this machine owns it; else the
        /// leader written on its ZDO; then the summoner; and, for a tame, the one player whose name it
        /// follows. Two players of that name credit nobody.
        private static Player CreditedPlayer(Character attacker)
        {
            if (attacker is Player player) return player;
            if (attacker == null || !attacker.TryGetComponent<ZNetView>(out var nview) || !nview.IsValid()) return null;
            // Only the owning machine's AI has a live follow target, so other machines fall back
            // to the ZDO values below.
            if (nview.IsOwner() && attacker.GetBaseAI() is MonsterAI ai && ai.GetFollowTarget() is { } target
                && target.TryGetComponent<Player>(out var leader)) return leader;
            var zdo = nview.GetZDO();
            var id = zdo.GetLong(LeaderKey);
            // An id of zero means no leader. A leader whose player is not loaded here falls
            // through to the summoner.
            var followed = id != 0 ? Player.GetPlayer(id) : null;
            if (followed != null) return followed;
            var summoner = zdo.GetLong(SummonerKey);
            // A non-zero summoner id ends the search, even when that player isn't found here.
            if (summoner != 0) return Player.GetPlayer(summoner);
            var name = zdo.GetString(ZDOVars.s_follow);
            if (string.IsNullOrEmpty(name)) return null;
            Player only = null;
            foreach (var p in Player.GetAllPlayers())
            {
                if (p == null || !string.Equals(p.GetPlayerName(), name, StringComparison.Ordinal)) continue;
                // A second player with the same name makes the tame ambiguous, so nobody is
                // credited.
                if (only != null) return null;
                only = p;
            }
            return only;
        }

        private static IDictionary Functions(ZRoutedRpc rpc) => (IDictionary)FunctionsField.GetValue(rpc);

        /// Registering whenever the RPC manager changes keeps this correct across joins and leaves (and
        /// therefore across singleplayer and dedicated, where the RPC manager is created at different times).
        public static void Update()
        {
            var rpc = ZRoutedRpc.instance;
            // The same manager means nothing to do, so calling this every frame costs almost
            // nothing.
            if (rpc == null || rpc == _registeredWith) return;
            _registeredWith = rpc;
            // Removing the hash first leaves exactly one handler on this manager.
            Functions(rpc).Remove(Rpc.GetStableHashCode());
            // The sender is ignored; the receiving machine credits its own local player.
            rpc.Register<string>(Rpc, (_, prefab) => Credit(prefab));
        }

        public static void Unregister()
        {
            if (_registeredWith != null) Functions(_registeredWith).Remove(Rpc.GetStableHashCode());
            _registeredWith = null;
        }

        /// <summary>
        /// Missing or unreadable progress counts as 0.
        /// </summary>
        public static int Progress(ItemDrop.ItemData notice) =>
            notice.m_customData.TryGetValue(KeyProgress, out var text) && int.TryParse(text, out var n) ? n : 0;

        public static bool Done(ItemDrop.ItemData notice, Contract contract) => contract.Kind == Kind.Kill && Progress(notice) >= contract.Count;

        /// A kill matches a notice by prefab name, or by the creature's display name when both prefabs
        /// share one.
        private static bool SameCreature(string target, string killed)
        {
            if (target == killed) return true;
            // The display names compare two different prefabs. For example, two variants with the
            // same m_name satisfy one notice. A null name never matches.
            var named = ZNetScene.instance?.GetPrefab(target)?.GetComponent<Character>()?.m_name;
            var actual = ZNetScene.instance?.GetPrefab(killed)?.GetComponent<Character>()?.m_name;
            return named != null && named == actual;
        }

        private static void Credit(string prefab)
        {
            try
            {
                // Only the local player's own notices are counted here; other machines count
                // theirs through the RPC.
                var player = Player.m_localPlayer;
                if (player == null) return;
                foreach (var item in player.GetInventory().GetAllItems())
                {
                    var contract = NoticeItem.ContractOf(item);
                    // One kill advances every unfinished matching notice the player carries, not
                    // just the first one.
                    if (contract == null || contract.Kind != Kind.Kill || !SameCreature(contract.Target, prefab)) continue;
                    var count = Progress(item);
                    // A finished notice stays at its count instead of going past it.
                    if (count >= contract.Count) continue;
                    item.m_customData[KeyProgress] = (++count).ToString();
                    // The kill that reaches the count marks the notice done with a centre message.
                    // Earlier kills show progress at top left.
                    if (count >= contract.Count)
                    {
                        NoticeItem.MarkDone(item, contract);
                        player.Message(MessageHud.MessageType.Center, Translations.T("questheim_done", contract.Line()), 0, null);
                    }
                    else player.Message(MessageHud.MessageType.TopLeft, Translations.T("questheim_progress", contract.TargetName(), count, contract.Count), 0, null);
                }
            }
            catch (Exception err) { Plugin.Log.LogWarning("Counting a kill: " + err.Message); }
        }

        /// Writes down the player a creature follows, zero for none, on the machine that owns it, so
        /// any peer may read it.
        [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.SetFollowTarget), typeof(GameObject))]
        private static class MonsterAI_SetFollowTarget
        {
            private static void Postfix(MonsterAI __instance, GameObject __0)
            {
                // Only the owner writes, so peers never race on the key.
                if (!__instance.TryGetComponent<ZNetView>(out var nview) || !nview.IsValid() || !nview.IsOwner()) return;
                // A null or non-player target is stored as 0.
                var id = __0 && __0.TryGetComponent<Player>(out var leader) ? leader.GetPlayerID() : 0;
                // Writing only on a change avoids a ZDO update on every call.
                var zdo = nview.GetZDO(); if (zdo.GetLong(LeaderKey) != id) zdo.Set(LeaderKey, id);
            }
        }

        [HarmonyPatch(typeof(SpawnAbility), "SetupAoe", typeof(Character), typeof(Vector3))]
        private static class SpawnAbility_SetupAoe
        {
            private static void Prefix(Character __0, Character ___m_owner)
            {
                // Only abilities owned by a player count, and only for non-player spawns owned by
                // this machine.
                if (___m_owner is not Player owner || __0 == null || __0.IsPlayer()
                    || !__0.TryGetComponent<ZNetView>(out var nview) || !nview.IsValid() || !nview.IsOwner()) return;
                // A zero id is not written, so the key stays 0 and is read as no summoner.
                var id = owner.GetPlayerID(); if (id != 0) nview.GetZDO().Set(SummonerKey, id);
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
        private static class Character_OnDeath
        {
            /// <summary>
            /// The credit is worked out before the original OnDeath runs and is handed to the
            /// postfix through __state.
            /// </summary>
            private static void Prefix(Character __instance, out Death __state)
            {
                __state = null;
                try
                {
                    if (__instance == null || __instance.IsPlayer()) return;
                    var nview = __instance.GetComponent<ZNetView>();
                    // Only the owner acts, so each death is counted from exactly one machine.
                    if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
                    var who = CreditedPlayer(LastHit(__instance)?.GetAttacker());
                    if (who == null) return;
                    var death = new Death { Prefab = Utils.GetPrefabName(__instance.gameObject) };
                    var nearby = new List<Player>();
                    Player.GetPlayersInRange(__instance.transform.position, ShareRange, nearby);
                    // The credited player is added even when out of range, such as a summoner far
                    // from their minion.
                    if (!nearby.Contains(who)) nearby.Add(who);
                    foreach (var player in nearby)
                    {
                        // The local player is counted directly instead of sending an RPC to this
                        // machine.
                        if (player == Player.m_localPlayer) { death.Local = true; continue; }
                        var view = player.GetComponent<ZNetView>();
                        // A player's machine is identified by the owner of that player's ZDO.
                        if (view != null && view.IsValid()) death.Peers.Add(view.GetZDO().GetOwner());
                    }
                    __state = death;
                }
                catch (Exception err) { Plugin.Log.LogWarning("Noting a kill: " + err.Message); }
            }

            /// Counts the kill here when the local player is among those credited, and sends it to
            /// every other machine that is.
            private static void Postfix(Death __state, bool __runOriginal)
            {
                // If another prefix skipped the original OnDeath, nothing is counted.
                if (__state == null || !__runOriginal) return;
                try
                {
                    if (__state.Local) Credit(__state.Prefab);
                    foreach (var peer in __state.Peers) ZRoutedRpc.instance?.InvokeRoutedRPC(peer, Rpc, __state.Prefab);
                }
                catch (Exception err) { Plugin.Log.LogWarning("Sharing a kill: " + err.Message); }
            }

            /// The creature that died, whether the local player is credited, and the other machines
            /// the kill is to be sent to.
            private sealed class Death
            {
                public string Prefab;
                public bool Local;
                public List<long> Peers = new();
            }
        }
    }
}
