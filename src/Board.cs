/*
 * Loads the board and chest prefabs from an embedded asset bundle, checks that they carry the
 * needed components and anchors, and builds one board prefab under an inactive holder that
 * survives scene loads. Load must run first. Register is then called after every ZNetScene.Awake.
 * It registers the effect prefabs and the board with the scene, builds the notices and pouch once,
 * applies the configured cost and station, and puts the board in the hammer's piece table. Two
 * Harmony prefixes stop a removed board from refunding its cost, and stop players without server
 * edit rights from removing it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace QuestHeim
{
    // The quest board: a stand with ten notice slots and a supply chest on its chest anchor.
    // Without edit permission on the server no hammer will remove it.
    internal static class Board
    {
        public const string PrefabName = "quaririx_questheim_board";
        public const int Slots = 10;

        private static GameObject _prefab;
        /// <summary>
        /// Stays empty when the bundle fails to load, so Register then registers no effects.
        /// </summary>
        private static GameObject[] _effects = Array.Empty<GameObject>();
        /// <summary>
        /// The hammer piece table the board was last added to, kept so Unload can take it out
        /// again; it is null until Register finds the hammer.
        /// </summary>
        private static PieceTable _table;
        /// <summary>
        /// Set by PrepareNotices after it builds the notices, so a second ZNetScene.Awake does not
        /// add a second set of colliders, papers and components to the same prefab. Load clears it
        /// because it makes a fresh prefab.
        /// </summary>
        private static bool _prepared;

        /// <summary>
        /// False while Plugin.Synced is null, as well as when the server denies edit rights.
        /// </summary>
        internal static bool CanBuildOrRemove => Plugin.Synced?.CanEditServer ?? false;

        internal static bool IsBoard(GameObject go) => go != null && Utils.GetPrefabName(go) == PrefabName;

        internal static void Load()
        {
            GameObject boardAsset, chestAsset;
            using (var stream = typeof(Board).Assembly.GetManifestResourceStream("QuestHeim.assets.mar_questheim"))
            {
                if (stream == null) throw new InvalidOperationException("The QuestHeim bundle is missing.");
                using (var reader = new BinaryReader(stream))
                {
                    // The whole resource is read into memory at once; the cast limits it to
                    // int.MaxValue bytes.
                    var bundle = AssetBundle.LoadFromMemory(reader.ReadBytes((int)stream.Length));
                    boardAsset = bundle?.LoadAsset<GameObject>("QH_NoticeBoard");
                    chestAsset = bundle?.LoadAsset<GameObject>("QH_Chest");
                    if (bundle != null)
                    {
                        var names = new[]
                        {
                            "sfx_build_hammer_wood_questheim", "sfx_wood_destroyed_questheim",
                            "vfx_Place_wood_wall_questheim", "vfx_SawDust_questheim"
                        };
                        var effects = new List<GameObject>();
                        foreach (var name in names)
                        {
                            var effect = bundle.LoadAsset<GameObject>(name);
                            if (effect != null) effects.Add(effect);
                            else Plugin.Log.LogWarning($"Effect prefab '{name}' is missing from mar_questheim.");
                        }
                        _effects = effects.ToArray();
                    }
                    // Unload(false) frees the bundle but keeps the assets already loaded from it,
                    // which the clones below and _effects still use.
                    bundle?.Unload(false);
                }
            }

            // The chest anchor and all ten anchors notice_0 to notice_9 must exist, because
            // PrepareNotices and AddNotices look them up without null checks.
            if (boardAsset == null || chestAsset == null
                || boardAsset.GetComponent<Piece>() == null || boardAsset.GetComponent<ZNetView>() == null
                || chestAsset.GetComponent<Container>() == null || boardAsset.transform.Find("chest_anchor") == null
                || Enumerable.Range(0, Slots).Any(i => boardAsset.transform.Find("notice_" + i) == null))
                throw new InvalidOperationException("The QuestHeim bundle is missing a prefab, component or anchor.");

            var holder = new GameObject("QuestHeim_prefabs");
            // The holder is made inactive before the clone is created, so the cloned board and
            // chest stay inactive in the hierarchy and serve only as a template.
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);

            _prefab = UnityEngine.Object.Instantiate(boardAsset, holder.transform);
            _prefab.name = PrefabName;
            _prepared = false;
            _prefab.GetComponent<Piece>().m_name = "$questheim_board";
            _prefab.GetComponent<Piece>().m_description = "$questheim_board_desc";
            _prefab.AddComponent<BoardFace>();

            // The chest is part of the board: it is saved, networked and destroyed with it.
            var chest = UnityEngine.Object.Instantiate(chestAsset, _prefab.transform.Find("chest_anchor"), false);
            chest.transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
            // With its own Piece, WearNTear and ZNetView removed, the chest has no separate
            // network object; m_rootObjectOverride below makes the container use the board's
            // ZNetView instead.
            UnityEngine.Object.DestroyImmediate(chest.GetComponent<Piece>());
            UnityEngine.Object.DestroyImmediate(chest.GetComponent<WearNTear>());
            UnityEngine.Object.DestroyImmediate(chest.GetComponent<ZNetView>());
            var container = chest.GetComponent<Container>();
            container.m_rootObjectOverride = _prefab.GetComponent<ZNetView>();
            container.m_name = "$questheim_box";

            var piece = _prefab.GetComponent<Piece>();
            piece.m_category = Piece.PieceCategory.Furniture;
            piece.m_usage = (Piece.UsageTagFlags)128;
            Plugin.Synced.NeedsServer(_prefab);
        }

        // Called from ZNetScene.Awake. Registering twice is harmless: the hash entry is simply
        // overwritten with the same prefab, and the piece table entry is matched by name before
        // it is added.
        internal static void Register(ZNetScene scene)
        {
            if (scene == null || _prefab == null) return;
            foreach (var effect in _effects) RegisterPrefab(scene, effect);
            PrepareNotices(scene);
            ApplyConstructionSettings();
            RegisterPrefab(scene, _prefab);

            var hammer = scene.GetPrefab("Hammer");
            // When the scene has no Hammer prefab, or that prefab has no ItemDrop, the board is
            // registered with the scene but is not buildable, and _table keeps its earlier value.
            var pieces = hammer != null ? hammer.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces : null;
            if (pieces == null) return;
            _table = pieces;

            // Drops any other prefab with the same name, such as one left from an earlier Load,
            // and then adds this one exactly once.
            pieces.m_pieces.RemoveAll(prefab => prefab != null && prefab != _prefab && prefab.name == PrefabName);
            if (!pieces.m_pieces.Contains(_prefab)) pieces.m_pieces.Add(_prefab);
        }

        private static void RegisterPrefab(ZNetScene scene, GameObject prefab)
        {
            // Prefabs with a ZNetView go in m_prefabs and the rest go in m_nonNetViewPrefabs.
            // Same-named stale entries are replaced so each name appears once, and the hash index
            // is overwritten so GetPrefab finds this object.
            var list = prefab.GetComponent<ZNetView>() != null ? scene.m_prefabs : scene.m_nonNetViewPrefabs;
            list.RemoveAll(existing => existing != null && existing != prefab && existing.name == prefab.name);
            if (!list.Contains(prefab)) list.Add(prefab);
            NamedPrefabs(scene)[prefab.name.GetStableHashCode()] = prefab;
        }

        // The scene's index of prefabs by the hash of their name, which GetPrefab looks them up in.
        private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<int, GameObject>> NamedPrefabs
            = AccessTools.FieldRefAccess<ZNetScene, Dictionary<int, GameObject>>("m_namedPrefabs");

        // A setting with a mistake keeps the last cost and station; a board that has none yet
        // falls back to the settings' defaults.
        internal static void ApplyConstructionSettings()
        {
            // Returns early without a scene, because the station lookup in Costs goes through
            // ZNetScene.instance.
            if (_prefab == null || ZNetScene.instance == null) return;
            var piece = _prefab.GetComponent<Piece>();
            // Example: with BoardCost set to "Wood:abc" on a fresh board with no resources, the
            // first Apply fails and the default text is applied. On a later call with the same
            // mistake, the board keeps the cost it already has.
            if (!Costs.Apply(piece, Plugin.BoardCost.Value, Plugin.Log) && (piece.m_resources == null || piece.m_resources.Length == 0))
                Costs.Apply(piece, Plugin.BoardCost.DefaultValue as string, Plugin.Log);
            if (!Costs.ApplyStation(piece, Plugin.BoardStation.Value, Plugin.Log) && piece.m_craftingStation == null)
                Costs.ApplyStation(piece, Plugin.BoardStation.DefaultValue as string, Plugin.Log);
        }

        internal static void Unload()
        {
            // Only takes the board out of the piece table; the board stays registered with the
            // scene.
            if (_table != null) _table.m_pieces.Remove(_prefab);
        }

        // Notices live as ten local anchors on the board, written in Unity rather than code; this
        // gives each its paper, nail and collider, and hangs a hidden pouch under the chest.
        private static void PrepareNotices(ZNetScene scene)
        {
            if (_prefab == null || _prepared) return;
            // Uses the Iron item's material, or Bronze's when Iron has none; when both are
            // missing, the notices get no nail mesh.
            var iron = MaterialOf(scene, "Iron") ?? MaterialOf(scene, "Bronze");
            AddNotices(_prefab.transform, scene, iron);
            var chestAnchor = _prefab.transform.Find("chest_anchor");
            var pouch = new GameObject("questheim_pouch");
            pouch.transform.SetParent(chestAnchor, false);
            // The pouch sits 0.25 up and 0.2 toward negative z from the chest anchor, and it is
            // hidden once PouchModel has built it.
            pouch.transform.localPosition = new Vector3(0f, 0.25f, -0.2f);
            PouchModel.Make(pouch.transform, scene);
            pouch.SetActive(false);
            _prefab.AddComponent<NoticeBoard>();
            _prepared = true;
        }

        private static void AddNotices(Transform board, ZNetScene scene, Material iron)
        {
            // A single quad mesh is shared by all ten papers.
            var mesh = QuadMesh();
            var boardCollider = board.GetComponent<BoxCollider>();
            for (int i = 0; i < Slots; i++)
            {
                var anchor = board.Find("notice_" + i);
                var stop = anchor.gameObject.AddComponent<BoxCollider>();
                // front is the anchor-local z of the stop collider's front face: 0.015 in front of
                // the anchor by default, and pushed further out when the board's own box collider
                // reaches past that.
                var front = -0.015f;
                if (boardCollider != null)
                {
                    // Finds the board collider's negative-z face at this anchor's x and y in board
                    // space, then converts it to anchor space; front takes whichever value lies
                    // further toward negative z, with 0.01 to spare.
                    var pocket = anchor.localPosition; pocket.z = boardCollider.center.z - boardCollider.size.z * 0.5f;
                    var pocketSurface = anchor.InverseTransformPoint(board.TransformPoint(pocket)).z;
                    front = Mathf.Min(front, pocketSurface - 0.01f);
                }
                // The collider spans z from front to 0.005. With front at -0.015, the centre is at
                // -0.005 and the depth is 0.02, covering the 0.33 by 0.42 paper.
                stop.center = new Vector3(0f, 0f, (front + 0.005f) * 0.5f);
                stop.size = new Vector3(0.33f, 0.42f, 0.005f - front);
                anchor.gameObject.AddComponent<NoticePaper>();
                var paper = new GameObject("paper");
                paper.transform.SetParent(anchor, false);
                paper.transform.localScale = new Vector3(0.33f, 0.42f, 1f);
                paper.AddComponent<MeshFilter>().sharedMesh = mesh;
                var paperCard = paper.AddComponent<MeshRenderer>();
                // Slots 0 to 3 get kinds 2, 1, 0 and 3, and later slots get i % 4, so slot 4 gets
                // kind 0 and slot 6 gets kind 2.
                paperCard.sharedMaterial = Paper.For((Kind)(i == 2 ? 0 : i == 0 ? 2 : i % 4), scene);
                // The nail head sits 0.165 above the anchor centre, just inside the paper's top
                // edge at 0.21.
                var head = new Vector3(0f, 0.165f, 0f);
                var pin = new GameObject("pin_nail");
                pin.transform.SetParent(anchor, false);
                if (iron != null)
                {
                    // A Unity cylinder primitive, stripped of its collider, turned 90 degrees
                    // about x so it points along z, and scaled to 0.022 across and 0.024 long.
                    var nail = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                    UnityEngine.Object.DestroyImmediate(nail.GetComponent<Collider>());
                    nail.name = "nail";
                    nail.transform.SetParent(pin.transform, false);
                    nail.transform.localPosition = head;
                    nail.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                    nail.transform.localScale = new Vector3(0.022f, 0.012f, 0.022f);
                    nail.GetComponent<MeshRenderer>().sharedMaterial = iron;
                }
                // Every slot starts hidden.
                anchor.gameObject.SetActive(false);
            }
        }

        private static Mesh QuadMesh()
        {
            var mesh = new Mesh { name = "questheim_quad" };
            // A unit square centred in the xy plane. The triangles 0,2,1 and 2,3,1 wind clockwise
            // as seen from negative z, the side the stop collider extends toward.
            mesh.vertices = new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f) };
            mesh.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
            mesh.triangles = new[] { 0, 2, 1, 2, 3, 1 };
            mesh.RecalculateNormals(); mesh.RecalculateTangents(); mesh.RecalculateBounds();

            return mesh;
        }

        private static Material MaterialOf(ZNetScene scene, string itemPrefab)
        {
            var item = scene.GetPrefab(itemPrefab);
            // Takes the first MeshRenderer in the item prefab, searching inactive children too,
            // and returns null when the item or the renderer is missing.
            var mesh = item != null ? item.GetComponentInChildren<MeshRenderer>(true) : null;
            return mesh != null ? mesh.sharedMaterial : null;
        }

        // A removed board gives back none of its cost.
        [HarmonyPatch(typeof(Piece), "DropResources")]
        private static class Piece_DropResources
        {
            /// <summary>
            /// Returning false skips the game's method, so a board drops nothing; every other piece
            /// goes through unchanged.
            /// </summary>
            private static bool Prefix(Piece __instance) => !IsBoard(__instance.gameObject);
        }

        [HarmonyPatch(typeof(Player), "CheckCanRemovePiece", new[] { typeof(Piece) })]
        private static class Player_CheckCanRemovePiece
        {
            private static bool Prefix(Piece __0, ref bool __result)
            {
                // Non-boards and players with edit rights fall through to the game's own check;
                // otherwise the result is forced to false and the check is skipped.
                if (__0 == null || !IsBoard(__0.gameObject) || CanBuildOrRemove) return true;
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class ZNetScene_Awake
        {
            private static void Postfix(ZNetScene __instance)
            {
                try
                {
                    // Any exception is logged instead of escaping, so a failure here does not
                    // interrupt the scene's Awake.
                    Register(__instance);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError("Registering the QuestHeim board failed: " + e);
                }
            }
        }
    }
}
