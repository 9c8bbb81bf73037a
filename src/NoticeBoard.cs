/*
 * Keeps up to ten contract cards in the board's networked ZDO as one semicolon-joined string,
 * where a card's position in the string is its slot. Only the ZDO owner posts cards: at each dawn
 * it draws a new set, and on every tick it removes cards with unknown targets and redraws cards
 * when the custom-quest revision changes. Every client re-reads that string on a half-second timer
 * and shows or hides the slot papers. A click on a paper goes through RequestTake. In per-player
 * removal the taken slots are kept on the player as a day-stamped bitmask. In shared removal an
 * RPC asks the owner, who empties the slot if the offer id still matches and answers with the
 * caller's token. NoticePaper forwards each slot's interaction, and BoardFace reports the board's
 * state and abandons a contract on alt-use.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using QuestHeim.Shared;
using UnityEngine;

namespace QuestHeim
{
    /// <summary>
    /// Awake expects child anchors named "notice_0" to "notice_9", each with a "paper" child
    /// carrying a MeshRenderer. Any anchor or paper that is missing stays null and is skipped
    /// wherever it is used.
    /// </summary>
    internal sealed class NoticeBoard : MonoBehaviour
    {
        /// <summary>
        /// Also bounds the _claimedSlots bitmask, which only ever uses bits 0 to 9.
        /// </summary>
        public const int Slots = 10;
        /// <summary>
        /// Holds boards whose view was valid in Awake. OnDestroy removes them again, and RedrawAll
        /// and CustomQuestsChanged walk this list.
        /// </summary>
        internal static readonly List<NoticeBoard> Loaded = new List<NoticeBoard>();

        /// <summary>
        /// ZDO keys: the card string, the dawn the board last posted on, and a flag marking a board
        /// that has not yet had its first dawn.
        /// </summary>
        private const string KeyNotices = "QuestHeim.notices", KeyDay = "QuestHeim.day", KeyFirst = "QuestHeim.first";
        private const string KeyCustomRevision = "QuestHeim.customRevision";
        private const string ClaimRpc = "QuestHeim_ClaimSharedNotice", ClaimResultRpc = "QuestHeim_SharedNoticeResult";
        /// <summary>
        /// Static, so a client has at most one shared claim in flight across all boards. It is
        /// cleared by the reply, by the destruction of its board, or by the next request once it
        /// has expired.
        /// </summary>
        private static SharedClaim _pendingClaim;
        private sealed class SharedClaim
        {
            public NoticeBoard Board;
            public Player Player;
            public Contract Offer;
            public string Token;
            public long Owner;
            public float Expires;
        }
        private ZNetView _view;
        private GameObject[] _slots;
        private MeshRenderer[] _papers;
        private GameObject _pouch;
        private Container _box;

        /// <summary>
        /// _sharedOffers is parsed from the ZDO string. _personalOffers caches per-player redraws
        /// and is emptied when the tier changes, when the string changes, or when custom quests
        /// change.
        /// </summary>
        private readonly Contract[] _sharedOffers = new Contract[Slots];
        private readonly Contract[] _personalOffers = new Contract[Slots];
        /// <summary>
        /// -1 means no tier has been drawn for and no day has been loaded yet.
        /// </summary>
        private int _personalTier = -1, _shownDay = -1;

        /// <summary>
        /// The raw ZDO string that _sharedOffers was last parsed from, used to detect changes.
        /// </summary>
        private string _shown;
        private Player _shownPlayer;
        /// <summary>
        /// Bit i set means this player already took slot i on _shownDay. For example, slots 0 and 3
        /// taken gives 9.
        /// </summary>
        private int _claimedSlots;
        private bool _shownPersonal;
        /// <summary>
        /// Time.time deadlines for the next Show (every 0.5 s) and the next Post (every 2 s).
        /// </summary>
        private float _nextShow, _nextPost;

        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            _slots = new GameObject[Slots];
            _papers = new MeshRenderer[Slots];
            for (int i = 0; i < Slots; i++)
            {
                var anchor = transform.Find("notice_" + i);
                _slots[i] = anchor != null ? anchor.gameObject : null;
                _papers[i] = anchor != null ? anchor.Find("paper")?.GetComponent<MeshRenderer>() : null;
            }
            _pouch = transform.Find("chest_anchor/questheim_pouch")?.gameObject;
            _box = GetComponentInChildren<Container>(true);
            // An invalid view returns before registration, so such a board never joins Loaded,
            // never receives RPCs, and its Update does nothing.
            if (_view == null || !_view.IsValid()) return;
            Loaded.Add(this);
            _view.Register<int, string, string>(ClaimRpc, ClaimSharedNotice);
            _view.Register<string, bool>(ClaimResultRpc, ReceiveSharedNotice);
            // The first call sees _shown as null, so it always parses the ZDO string.
            Show(true);
        }
        private void OnDestroy()
        {
            Loaded.Remove(this);
            // Without this, a claim on a destroyed board would block new claims until its eight
            // seconds ran out.
            if (_pendingClaim?.Board == this) _pendingClaim = null;
        }

        private void Update()
        {
            if (_view == null || !_view.IsValid()) return;
            float now = Time.time;
            // Only the owner of the board's ZDO posts notices.
            if (now >= _nextPost && _view.IsOwner())
            {
                // A thrown error is only logged, and the next attempt comes two seconds later.
                _nextPost = now + 2f;
                try { Post(); ClearPouch(); }
                catch (Exception e) { Plugin.Log.LogWarning("Posting notices: " + e.Message); }
            }
            // Show(false) returns early unless the string, the player, the day or the progression
            // mode changed.
            if (now >= _nextShow) { _nextShow = now + 0.5f; Show(false); }
        }

        /// <summary>
        /// Always returns exactly Slots entries. Missing trailing entries become "" and extra ones
        /// are ignored, so "a;;b" gives a, empty, b, then seven empties.
        /// </summary>
        private string[] Read()
        {
            var slots = new string[Slots];
            var have = (_view.GetZDO().GetString(KeyNotices, "") ?? "").Split(';');
            for (int i = 0; i < Slots; i++) slots[i] = i < have.Length ? have[i] : "";
            return slots;
        }
        /// <summary>
        /// Empty slots stay as empty fields, which keeps every card at its slot index.
        /// </summary>
        private void Write(string[] slots) => _view.GetZDO().Set(KeyNotices, string.Join(";", slots));

        // Stored on the player, per world and per board.
        private string ClaimKey => "QuestHeim.claims." + ZNet.instance.GetWorldUID() + "." + _view.GetZDO().m_uid;

        // How many cards the board holds for whoever is standing here. Taken ones keep their place and stop counting.
        public int Count()
        {
            // Counts shared offers that are present and not marked taken in this player's mask.
            return _sharedOffers.Where((c, i) => c != null && (_claimedSlots & (1 << i)) == 0).Count();
        }

        // Outside global progression each slot's card is redrawn for the local player's tier, seeded by the
        // shared offer so the same slot keeps giving the same card.
        public Contract ContractAt(int slot)
        {
            // Returns null for an invalid view, a slot out of range, or a slot this player already
            // took.
            if (_view == null || !_view.IsValid() || slot < 0 || slot >= Slots) return null;
            if ((_claimedSlots & (1 << slot)) != 0) return null;
            var shared = _sharedOffers[slot];
            var player = Player.m_localPlayer;
            // Under Global progression, or with no local player, the shared offer itself is
            // returned.
            if (shared == null || player == null || Plugin.Progression.Value == BossProgression.Global) return shared;
            int tier = Contracts.PlayerTier(player);
            // A tier change invalidates every cached draw at once.
            if (tier != _personalTier)
            {
                Array.Clear(_personalOffers, 0, Slots);
                _personalTier = tier;
            }
            // Seeding from the shared Id's stable hash gives the same draw on each client and
            // after each cache clear. The draw is cached until one of the clears above.
            return _personalOffers[slot] ?? (_personalOffers[slot] = Contracts.Make(
                new System.Random(shared.Id.GetStableHashCode()), -1, tier));
        }

        /// <summary>
        /// Forces each loaded, valid board to re-read its state and reapply its materials.
        /// </summary>
        public static void RedrawAll()
        {
            foreach (var board in Loaded)
                if (board != null && board._view != null && board._view.IsValid()) board.Show(true);
        }
        /// <summary>
        /// Only empties the caches, so the next ContractAt call redraws against the new custom
        /// quests.
        /// </summary>
        internal static void CustomQuestsChanged()
        {
            foreach (var board in Loaded)
                if (board != null) Array.Clear(board._personalOffers, 0, Slots);
        }

        private void Show(bool force)
        {
            // The pouch model is visible while the ZDO pouch string is non-empty.
            if (_pouch != null) _pouch.SetActive(!string.IsNullOrEmpty(_view.GetZDO().GetString(HandIn.KeyPouch, "")));
            string raw = _view.GetZDO().GetString(KeyNotices, "");
            int day = _view.GetZDO().GetInt(KeyDay, -1);
            var player = Player.m_localPlayer;
            bool personal = Plugin.Progression.Value == BossProgression.PerPlayer;
            bool rawChanged = raw != _shown;
            bool playerChanged = _shownPlayer != player || _shownDay != day;
            // Comparing the progression mode catches a mode switch that changes nothing else.
            if (!force && !rawChanged && !playerChanged && personal == _shownPersonal) return;

            // A slip's slot is its index on the board, and a slot carries its contract until the plugin
            // puts something else up. The ledger is stamped with that day, a new day's slips start unclaimed.
            if (rawChanged)
            {
                // A slot whose text Contract.Read turns into null is treated as empty and hidden.
                string[] slots = Read();
                for (int i = 0; i < Slots; i++) _sharedOffers[i] = Contract.Read(slots[i]);
                Array.Clear(_personalOffers, 0, Slots);
                _shown = raw;
            }
            if (playerChanged)
            {
                // The mask is kept only when the stored "day:mask" value names the board's current
                // day. "12:9" restores slots 0 and 3 on day 12, and on day 13 the mask stays 0.
                _claimedSlots = 0;
                if (player != null && player.TryGetUniqueKeyValue(ClaimKey, out string claimed))
                {
                    var parts = claimed.Split(':');
                    if (parts.Length == 2 && int.TryParse(parts[0], out int claimedDay) && claimedDay == day)
                        int.TryParse(parts[1], out _claimedSlots);
                }
                _shownPlayer = player; _shownDay = day;
            }
            _shownPersonal = personal;

            for (int i = 0; i < Slots; i++)
            {
                var contract = _sharedOffers[i];
                bool present = contract != null && (_claimedSlots & (1 << i)) == 0;
                // The slot object is hidden when the slot is empty or already taken.
                if (_slots[i] != null) _slots[i].SetActive(present);
                if (!present || _papers[i] == null) continue;
                // PerPlayer boards draw their own contracts rather than carrying the server's, so a sketch of the
                // shared contract would name it and then hand out something else.
                var sketch = personal || !Plugin.Illustrated.Value ? null : Sketch.For(contract, ZNetScene.instance, Plugin.NoticeHeading.Value);
                // Per-player boards always use the Gather paper, because their card's kind may
                // differ from the shared one.
                var paper = sketch ?? Paper.For(personal ? Kind.Gather : contract.Kind, ZNetScene.instance);
                // A null paper leaves the previous material in place.
                if (paper != null) _papers[i].sharedMaterial = paper;
            }
        }

        private void ClearPouch()
        {
            // The pouch value is a comma-separated list of prefab names.
            string pouch = _view.GetZDO().GetString(HandIn.KeyPouch, "");
            if (string.IsNullOrEmpty(pouch) || _box == null) return;
            var names = pouch.Split(',');
            // The key is cleared only once the container holds no item whose drop prefab name is
            // in the list. While any of them remains, the key stays.
            bool allTaken = _box.GetInventory().GetAllItems().Any(i => i.m_dropPrefab != null && names.Contains(i.m_dropPrefab.name));
            if (!allTaken) _view.GetZDO().Set(HandIn.KeyPouch, "");
        }

        private void Post()
        {
            // Ungenerated world, or a region whose prefabs are still loading - try again next tick.
            if (EnvMan.instance == null || ZNetScene.instance == null) return;
            // A client waits until it has the server's quest file, so it never posts from a local
            // one.
            if (!HasCurrentQuestConfig()) return;
            double t = ZNet.instance.GetTimeSeconds();
            int day = EnvMan.instance.GetDay(t);
            // Time before the morning start counts as the previous day, which makes dawn the day
            // boundary. For example, night-time of day 5 still counts as day 4.
            if (t < EnvMan.instance.GetMorningStartSec(day)) day--;
            // Runs every tick before the day check, so an unknown target is removed even mid-day.
            TakeDownOrphans();

            int lastDay = _view.GetZDO().GetInt(KeyDay, -1);
            if (lastDay == day) { RefreshCustomOffers(); return; }
            if (lastDay >= 0 && day < lastDay) { _view.GetZDO().Set(KeyDay, day); return; } // clock went backwards
            // Nothing goes up until the next dawn after placement.
            if (lastDay < 0) { _view.GetZDO().Set(KeyDay, day); _view.GetZDO().Set(KeyFirst, 1); return; } // newly placed

            var rnd = new System.Random();
            int count;
            if (_view.GetZDO().GetInt(KeyFirst, 0) == 1)
            {
                // Next has an exclusive upper bound, hence the +1. With least 2 and most 4 the
                // count is 2, 3 or 4, and most is raised to least if it is smaller.
                int least = Plugin.FirstDawnLeast.Value, most = Math.Max(least, Plugin.FirstDawnMost.Value);
                count = rnd.Next(least, most + 1);
                _view.GetZDO().Set(KeyFirst, 0);
            }
            else
            {
                // What is still up, plus one dawn's count for each day passed, at most five days' worth.
                count = Read().Count(s => !string.IsNullOrEmpty(s));
                // Fill starts from an empty array, so the old cards are replaced rather than kept.
                // With 3 cards up and 2 days passed at one card per dawn, 5 fresh cards are drawn,
                // capped by MaxNotices and by Slots.
                for (int d = 0; d < Math.Min(day - lastDay, 5); d++) count += DawnCount(rnd);
            }
            var slots = new string[Slots];
            Fill(slots, count, rnd);
            Write(slots);
            _view.GetZDO().Set(KeyDay, day);
            // Storing the revision here stops RefreshCustomOffers from redrawing the cards that
            // were just posted.
            _view.GetZDO().Set(KeyCustomRevision, CustomQuests.Revision);
        }
        private static bool HasCurrentQuestConfig()
        {
            // Clients receive the server's current file during connection.
            return ZNet.instance.IsServer() || Plugin.Synced.TextFromServer(CustomQuests.SyncKey);
        }

        private void RefreshCustomOffers()
        {
            var zdo = _view.GetZDO();
            int revision = CustomQuests.Revision;
            int seenRevision = zdo.GetInt(KeyCustomRevision, int.MinValue);
            // Nothing happens while the stored revision matches the current one.
            if (seenRevision == revision) return;
            // A board that never stored a revision (`int.MinValue`) has nothing stale to redraw.
            if (seenRevision != int.MinValue)
            {
                var current = Read();
                var rnd = new System.Random();
                for (int i = 0; i < Slots; i++)
                    if (!string.IsNullOrEmpty(current[i])) current[i] = Contracts.Make(rnd)?.Write() ?? current[i];
                Write(current);
            }
            zdo.Set(KeyCustomRevision, revision);
        }

        // Put cards up through the same slot routine as the timer.
        public int PostNow(int count, IList<Kind> kinds, bool clear)
        {
            // Only the ZDO owner can post, and everyone else gets 0.
            if (_view == null || !_view.IsValid() || !_view.IsOwner()) return 0;
            // With clear set, the board starts blank and its existing cards are dropped.
            var slots = clear ? new string[Slots] : Read();
            // Cards already on the board are left as they are.
            var occupied = new HashSet<int>(Enumerable.Range(0, Slots).Where(i => !string.IsNullOrEmpty(slots[i])));
            var rnd = new System.Random();
            // This can post fewer than count because of MaxNotices, full slots or a failed draw.
            int posted = Fill(slots, count, rnd);
            // The asked-for kinds go to the newly posted cards in slot order.
            int q = 0;
            for (int i = 0; i < Slots; i++)
            {
                // Skips cards that were already up. After a clear nothing counts as occupied.
                if (occupied.Contains(i)) continue;
                var contract = Contract.Read(slots[i]);
                if (contract == null) continue;
                // Kinds past the number of new cards are ignored. New cards past the kinds list
                // keep their random kind.
                if (q < kinds.Count)
                {
                    var want = kinds[q++];
                    // Redraw until the wanted kind comes up, at most 200 times.
                    for (int n = 0; n < 200 && contract.Kind != want; n++)
                    {
                        var other = Contracts.Make(rnd);
                        // If no draw matches, the last draw stays, so the card can end up of
                        // another kind.
                        if (other != null) contract = other;
                    }
                }
                slots[i] = contract.Write();
            }
            // A clear is always written, even with nothing posted, which leaves the board empty.
            // Otherwise the ZDO is only written when a card was added.
            if (clear) { Write(slots); return posted; }
            if (posted > 0) Write(slots);
            return posted;
        }

        // A card whose target is no longer known comes off the board, so a config update drops it
        // from what has already been put up.
        private void TakeDownOrphans()
        {
            var slots = Read();
            bool changed = false;
            for (int i = 0; i < slots.Length; i++)
            {
                var c = Contract.Read(slots[i]);
                // Text that does not parse is left as it is. Only parsed cards with unknown
                // targets are removed.
                if (c == null || Contracts.Known(c.Target)) continue;
                slots[i] = "";
                changed = true;
            }
            // The ZDO is written only on a change, to avoid needless updates.
            if (changed) Write(slots);
        }

        // Each extra notice is a roll, and the next only happens if the one before succeeds.
        // Reading stops at the first entry that is not a number.
        private static int DawnCount(System.Random rnd)
        {
            // With "50,25" the result is 1 for sure, 2 with a 50% roll, and 3 only if a following
            // 25% roll also passes. An empty or null setting gives 1.
            int count = 1;
            foreach (string field in (Plugin.MoreChances.Value ?? "").Split(','))
            {
                if (!float.TryParse(field.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float pct)) break;
                if (rnd.NextDouble() * 100 >= pct) break;
                count++;
            }
            return count;
        }

        private static int Fill(string[] slots, int count, System.Random rnd)
        {
            int made = 0;
            for (int n = 0; n < count; n++)
            {
                // Each pass stops once the occupied count reaches MaxNotices, no slot is free, or
                // Make returns null.
                if (slots.Count(s => !string.IsNullOrEmpty(s)) >= Plugin.MaxNotices.Value) break;
                var free = Enumerable.Range(0, Slots).Where(i => string.IsNullOrEmpty(slots[i])).ToArray();
                if (free.Length == 0) break;
                var contract = Contracts.Make(rnd);
                if (contract == null) break;
                // Picks a random free slot, so new cards are scattered rather than filled in
                // order. The return value counts the cards placed.
                slots[free[rnd.Next(free.Length)]] = contract.Write();
                made++;
            }
            return made;
        }

        public void RequestTake(int slot)
        {
            var player = Player.m_localPlayer;
            if (player == null || _view == null || !_view.IsValid()) return;
            // One claim at a time; an unanswered one expires after eight seconds.
            if (_pendingClaim != null && Time.unscaledTime < _pendingClaim.Expires) return;
            // Reaching here means any earlier claim has expired, so it is dropped.
            _pendingClaim = null;
            // Brings the shared offers and the claim mask up to date before the slot is read.
            Show(false);
            // The card is whatever this player's draw was when the board was interacted with.
            var contract = ContractAt(slot);
            if (contract == null) return;
            // Shows the too-many message with the MaxActiveQuests value and stops.
            if (!QuestProgress.CanTake(player))
            {
                player.Message(MessageHud.MessageType.Center, Translations.T("questheim_too_many", Plugin.MaxActiveQuests.Value));
                return;
            }
            // The card goes into the inventory as an item, so it needs a free slot.
            if (NoticeItem.Prefab == null || !player.GetInventory().HaveEmptySlot())
            {
                player.Message(MessageHud.MessageType.Center, Translations.T("questheim_bag_full"));
                return;
            }
            if (Plugin.RemoveNotice.Value == NoticeRemoval.Everyone)
            {
                // Only the board owner's copy decides who gets a shared card, so a stale local claim
                // cannot make a false success.
                long owner = _view.GetZDO().GetOwner(); if (owner == 0) return;
                // A ZDO owner of 0 means the request was dropped just above. The RPC sends the
                // shared offer's Id, which the owner checks against its stored slot, while a
                // granted claim gives the player the draw held in Offer.
                var claim = new SharedClaim { Board = this, Player = player, Offer = contract, Owner = owner,
                    Token = Guid.NewGuid().ToString("N"), Expires = Time.unscaledTime + 8f };
                _pendingClaim = claim;
                _view.InvokeRPC(owner, ClaimRpc, slot, _sharedOffers[slot].Id, claim.Token);
            }
            else if (!QuestProgress.Accept(player, contract, false))
                player.Message(MessageHud.MessageType.Center, Translations.T("questheim_bag_full"));
            else
            {
                // Per-player removal records the slot on the player as "day:mask". Taking slot 3
                // on day 12 with mask 1 stores "12:9".
                _claimedSlots |= 1 << slot;
                player.AddUniqueKeyValue(ClaimKey, _shownDay.ToString(CultureInfo.InvariantCulture) + ":" + _claimedSlots.ToString(CultureInfo.InvariantCulture));
                // Hides the taken paper at once instead of waiting for the timer.
                Show(true);
                player.Message(MessageHud.MessageType.TopLeft, Translations.T("questheim_took", contract.Line()));
            }
        }
        private void ClaimSharedNotice(long sender, int slot, string offerId, string token)
        {
            // Runs on the owner, which checks its own removal setting and bounds.
            if (!_view.IsValid() || !_view.IsOwner()) return;
            bool granted = false;
            if (Plugin.RemoveNotice.Value == NoticeRemoval.Everyone && slot >= 0 && slot < Slots)
            {
                var slots = Read();
                var current = Contract.Read(slots[slot]);
                // The claim is granted only while the slot still holds the same Id. Emptying the
                // slot makes any later claim on that Id fail.
                if (current != null && current.Id == offerId) { slots[slot] = ""; Write(slots); granted = true; }
            }
            // The reply always goes back to the sender with its token, granted or not.
            _view.InvokeRPC(sender, ClaimResultRpc, token, granted);
        }
        private void ReceiveSharedNotice(long sender, string token, bool granted)
        {
            var pending = _pendingClaim;
            // A reply that does not match the pending board, owner and token is ignored, which
            // covers stale and duplicate answers.
            if (pending == null || pending.Board != this || pending.Owner != sender || pending.Token != token) return;
            _pendingClaim = null;
            // The pending claim is dropped without a message if the local player has changed.
            if (pending.Player == null || pending.Player != Player.m_localPlayer) return;
            if (!granted) pending.Player.Message(MessageHud.MessageType.Center, Translations.T("questheim_gone"));
            else if (QuestProgress.Accept(pending.Player, pending.Offer, true))
                pending.Player.Message(MessageHud.MessageType.TopLeft, Translations.T("questheim_took", pending.Offer.Line()));
            else pending.Player.Message(MessageHud.MessageType.Center, Translations.T("questheim_bag_full"));
        }
    }

    // One per board slot; using it takes that slot's card.
    internal sealed class NoticePaper : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// -1 is overwritten in Awake, because int.TryParse writes 0 when it fails. "notice_7" maps
        /// to slot 7, and a name without a numeric suffix maps to slot 0.
        /// </summary>
        private int _slot = -1;
        private NoticeBoard _board;

        private void Awake()
        {
            int.TryParse(name.Substring(name.LastIndexOf('_') + 1), out _slot);
            // The board is looked up among the parents.
            _board = GetComponentInParent<NoticeBoard>();
        }

        public string GetHoverText()
        {
            var c = _board != null ? _board.ContractAt(_slot) : null;
            // An empty or taken slot shows no hover text.
            if (c == null) return "";
            return Localization.instance.Localize(Contracts.Describe(c) + "\n[<color=yellow><b>$KEY_Use</b></color>] " + Translations.T("questheim_take"));
        }
        public string GetHoverName() => Translations.T("questheim_notice_name");
        public float GetHoverOffset() => 0;

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only a plain, non-hold press by the local player counts.
            if (hold || _board == null || user != Player.m_localPlayer) return false;
            _board.RequestTake(_slot);
            return true;
        }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }

    // The board's frame rather than any one card: alt-use gives up the player's oldest contract.
    internal sealed class BoardFace : MonoBehaviour, Hoverable, Interactable
    {
        public string GetHoverText()
        {
            var board = GetComponentInParent<NoticeBoard>();
            // "empty" shows only when a board is found with no cards left for this player; any
            // other case shows the hint.
            string state = board != null && board.Count() == 0 ? Translations.T("questheim_board_empty") : Translations.T("questheim_board_hint");
            // Chooses the alt-key label for gamepads in non-classic input mode.
            string keys = ZInput.IsNonClassicFunctionality() && ZInput.IsGamepadActive() ? "$KEY_AltKeys" : "$KEY_AltPlace";
            return Localization.instance.Localize("$questheim_board\n<size=80%><color=#bdb7a9>" + state + "</color></size>\n[<color=yellow><b>" + keys + " + $KEY_Use</b></color>] " + Translations.T("questheim_abandon"));
        }
        public string GetHoverName() => Localization.instance.Localize("$questheim_board");
        public float GetHoverOffset() => 0;

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only an alt, non-hold press by the local player counts, and the result of
            // AbandonOldest is returned.
            if (!hold && alt && user is Player p && p == Player.m_localPlayer) return QuestProgress.AbandonOldest(p);
            return false;
        }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }
}
