/*
 * Keeps one mod's config entries, and any registered texts, matched to what the connected server
 * has, over both the game's routed RPC and each peer's direct connection. Update must run every
 * frame on the main thread. It notices when ZRoutedRpc.instance changes, undoes everything from
 * the old session, and registers on the new one. A client then asks the server, takes its hello
 * and values, and lays them quietly over its own. The player's values are remembered and written
 * to disk by a Harmony prefix and finalizer on ConfigFile.Save, which every live instance shares.
 * Texts are packed, gzipped when long, and sent in parts paced by the socket's send queue, while a
 * FileSystemWatcher flag makes Update reload the file after an edit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace LandeNo.Shared
{
    // One mod's settings kept in step with the server. Give it the plugin's own
    // ConfigFile and its logger.
    //
    //   Server.Add(config.Bind(...));    // or let it bind for you: Server.Bind(...)
    //
    // While the connected server has the mod too, the server's values are the
    // ones in use, shown read-only in the settings window; the player's own
    // values come back when the connection ends, and they stay in the file all
    // along. An admin's edit goes to the server, which applies it and sends it
    // out to everyone.
    //
    // Pieces and recipes that need the mod on the server are listed with
    // NeedsServer; texts (whole files) with AddText.
    internal sealed class ServerSettings : IDisposable
    {
        /// <summary>
        /// NotConnected also stays the state on a server, since Register only moves a client to
        /// Checking; Installed follows a direct hello, and Missing follows AnswerWait seconds of
        /// silence.
        /// </summary>
        public enum ServerMod { NotConnected, Checking, Installed, Missing }

        /// <summary>
        /// Sent first in every hello; CanEditServer needs the server's number to be at least 1.
        /// </summary>
        private const int Protocol = 2;
        /// <summary>
        /// Changes of values and of texts go out at most once per 0.5 s of unscaled time; changes
        /// inside the gap are gathered into the next send.
        /// </summary>
        private const float ChangeSendGap = 0.5f;
        /// <summary>
        /// Seconds a client stays in Checking after its last ask before Update calls the server
        /// Missing.
        /// </summary>
        private const float AnswerWait = 20f;
        private const float FileWait = 1f;
        /// <summary>
        /// A text is cut into parts of this many bytes: a packed text of 200,000 bytes gives
        /// (200000 + 65535) / 65536 = 4 parts, the last holding 3,392 bytes.
        /// </summary>
        private const int PartSize = 65536;
        /// <summary>
        /// Compared with the text's length in characters, not with its packed size.
        /// </summary>
        private const int CompressFrom = 1024;
        private const int WarnBytes = 262144;
        /// <summary>
        /// 8,388,608 bytes is exactly 128 parts of PartSize, so the receiver's limit of 129 parts
        /// leaves room for any text that is not refused here.
        /// </summary>
        private const int MaxBytes = 8388608;
        /// <summary>
        /// Pump sends another part only while the socket's send queue is below this size; the rest
        /// wait for a later Update.
        /// </summary>
        private const int PaceBelow = 10240;

        /// <summary>
        /// Both sides build these names from the same guid, and handlers are kept under each name's
        /// stable hash, so a guid that differs by one character means the two sides never hear each
        /// other.
        /// </summary>
        private readonly string _send;        // the mod's messages: <guid>.settings, ...ask
        private readonly string _ask;
        private readonly string _dAsk;        // ... and the direct copies: .d.ask, .d.hello, .d.values
        private readonly string _dHello;
        private readonly string _dSend;
        private readonly string _edit;        // an admin's change to one value: the server applies it
        private readonly string _dTextAsk;    // the texts a player wants
        private readonly string _dText;       //   ... and a text sent in parts
        private readonly string _dAgain;      // the server asking a player to ask again
        private readonly ConfigFile _config;
        private readonly ManualLogSource _log;
        private readonly string _name;
        /// <summary>
        /// The ZRoutedRpc the handlers are on; Update compares it with ZRoutedRpc.instance each
        /// frame to see a session start or end.
        /// </summary>
        private ZRoutedRpc _registeredOn;
        /// <summary>
        /// Set while Apply writes a value, so OnChanged ignores the SettingChanged that write
        /// raises.
        /// </summary>
        private bool _applying;
        private bool _reloading;              // our own Reload(): not an edit of the file
        private bool _changePending;          // a change to the server's own values, put off once
        private float _nextChangeSend;
        /// <summary>
        /// Time of the last ask to the server; SetServer puts it back to -1 whenever the state
        /// leaves Checking.
        /// </summary>
        private float _askedAt = -1f;
        private int _serverProtocol;          // the server's protocol; 0 until its hello arrives
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        /// <summary>
        /// The player's own value per entry, taken once when the first server value arrives;
        /// BeforeSave writes these into the file and Restore puts them back.
        /// </summary>
        private readonly Dictionary<ConfigEntryBase, object> _own = new Dictionary<ConfigEntryBase, object>();
        /// <summary>
        /// The server's value per entry; while it has any, FromServer is true and the settings show
        /// read-only unless we can edit the server.
        /// </summary>
        private readonly Dictionary<ConfigEntryBase, object> _server = new Dictionary<ConfigEntryBase, object>();
        /// <summary>
        /// Server side: connections that asked over the direct channel get later changes directly,
        /// and every other peer gets them routed.
        /// </summary>
        private readonly HashSet<ZRpc> _directPeers = new HashSet<ZRpc>();
        private readonly List<GameObject> _guardedPieces = new List<GameObject>();
        private readonly List<Recipe> _guardedRecipes = new List<Recipe>();
        /// <summary>
        /// Once the server has said hello directly, routed values are ignored for the rest of the
        /// session.
        /// </summary>
        private bool _directSeen;

        // texts (whole files, gzipped and sent in parts)
        private readonly List<SyncedText> _texts = new List<SyncedText>();
        /// <summary>
        /// Server side: the text keys each connection asked for, so that SendTexts knows whom to
        /// send a changed text to.
        /// </summary>
        private readonly Dictionary<ZRpc, HashSet<string>> _textPeers = new Dictionary<ZRpc, HashSet<string>>();
        /// <summary>
        /// Texts still being sent in parts; Update calls Pump while it holds any.
        /// </summary>
        private readonly List<Sending> _outbox = new List<Sending>();
        private bool _textPending;
        private float _nextTextSend;
        private bool _readOnlyShown;          // whether the entries are marked read-only now
        /// <summary>
        /// While server values apply, Update rechecks read-only at most once a second.
        /// </summary>
        private float _nextAdminCheck;

        // the file is watched: an edit in a text editor applies without a restart.
        // FileSystemWatcher's thread only sets the flag, and our Update does the rest.
        private FileSystemWatcher _watcher;
        private volatile bool _fileTouched;
        private float _reloadAt = -1f;        // when BepInEx has stopped writing the file
        private string _fileText;             // our copy of what is in it

        /// <summary>
        /// Raised from SetServer only when the state or the server's version changes; an exception
        /// from a handler is logged and not passed on.
        /// </summary>
        public event Action ServerChanged;

        public string Version { get; }
        public bool FromServer => _server.Count > 0;
        public ServerMod Server { get; private set; } = ServerMod.NotConnected;
        public string ServerVersion { get; private set; }

        // Yours to edit: the server itself, or an admin on a server with the mod.
        public bool CanEditServer => IsServer || (_adminConnection != null
            && Server == ServerMod.Installed && _serverProtocol >= 1 && IsServerConnection(_adminConnection));
        /// <summary>
        /// SetServer clears this on any state but Installed, and CanEditServer also checks that it
        /// is still the current server connection.
        /// </summary>
        private ZRpc _adminConnection;        // the server's connection, when its hello said we are an admin

        /// <summary>
        /// The guid picks the message names and, by way of PluginOf, the name and version shown in
        /// logs; with no matching plugin the guid is the name and the version is empty. For guid
        /// "my.mod" the direct values message is "my.mod.settings.d.values".
        /// </summary>
        public ServerSettings(string guid, ConfigFile config, ManualLogSource log)
        {
            _send = guid + ".settings";
            _ask = guid + ".settings.ask";
            _dAsk = guid + ".settings.d.ask";
            _dHello = guid + ".settings.d.hello";
            _dSend = guid + ".settings.d.values";
            _edit = guid + ".settings.d.edit";
            _dTextAsk = guid + ".settings.d.textask";
            _dAgain = guid + ".settings.d.again";
            _dText = guid + ".settings.d.text";
            _config = config;
            _log = log;
            var info = PluginOf(guid);
            _name = info?.Name ?? guid;
            Version = info?.Version?.ToString() ?? "";
            Live.Add(this);
            // The Save patch is static and serves every instance: the first one in applies it and
            // the last one out, in Dispose, removes it.
            if (Live.Count == 1) PatchSave();
            WatchFile();
        }

        // A config entry whose value the server dictates. Returns the entry, so it
        // can wrap a Bind call.
        public ConfigEntry<T> Add<T>(ConfigEntry<T> entry)
        {
            if (entry == null || _entries.Contains(entry)) return entry;
            _entries.Add(entry);
            entry.SettingChanged += OnChanged;
            GiveManagerAttributes(entry);
            return entry;
        }

        // Read by the settings screen by its type name: ReadOnly tells it an entry
        // may not be changed.
        private sealed class ConfigurationManagerAttributes
        {
            public bool? ReadOnly;
        }

        /// <summary>
        /// Puts a fresh attributes tag in front of the description's tags by writing the field
        /// behind its Tags property. It skips entries with no description, with
        /// ConfigDescription.Empty, or already carrying such a tag. If the write fails, the error
        /// is swallowed and the entry is simply never shown read-only.
        /// </summary>
        private static void GiveManagerAttributes(ConfigEntryBase entry)
        {
            var desc = entry.Description;
            if (desc == null || desc == ConfigDescription.Empty) return;
            if ((desc.Tags ?? new object[0]).Any(IsManagerAttributes)) return;
            try
            {
                object[] tags = new object[] { new ConfigurationManagerAttributes() }
                    .Concat(desc.Tags ?? new object[0]).ToArray();
                AccessTools.Field(typeof(ConfigDescription), "<Tags>k__BackingField")?.SetValue(desc, tags);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Binds through the plugin's ConfigFile and adds the entry at once; a null tags array
        /// becomes empty, and the new description is never Empty, so the entry always gets its tag.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T value, string description,
            AcceptableValueBase range = null, params object[] tags)
        {
            const string synced = "[Synced with Server]";
            // The marker is appended once: a description that already holds it is kept as it is.
            if (!description.Contains(synced)) description += " " + synced;
            return Add(_config.Bind(section, key, value, new ConfigDescription(description, range, tags ?? new object[0])));
        }

        // A piece prefab or a recipe that needs the mod on the server: it is switched
        // off while a server is being checked or turns out not to have the mod, and
        // on again otherwise.
        public void NeedsServer(GameObject piecePrefab)
        {
            if (piecePrefab == null) return;
            _guardedPieces.RemoveAll(p => p == null || p.name == piecePrefab.name);
            _guardedPieces.Add(piecePrefab);
            Guard();
        }
        public void NeedsServer(Recipe recipe)
        {
            if (recipe == null) return;
            // The same recipe, a destroyed one, or one with the same non-empty name is replaced.
            _guardedRecipes.RemoveAll(r => r == null || r == recipe || (!string.IsNullOrEmpty(recipe.name) && r.name == recipe.name));
            _guardedRecipes.Add(recipe);
            Guard();
        }

        // A text the server's copy replaces while connected: own gives the local
        // text, use applies a text. Main thread only, like the config.
        public void AddText(string key, Func<string> own, Action<string> use)
        {
            if (string.IsNullOrEmpty(key) || own == null || use == null) { _log?.LogError("AddText needs a key, own and use"); return; }
            _texts.RemoveAll(x => x.Key == key);
            var entry = new SyncedText { Key = key, Own = own, Use = use };
            _texts.Add(entry);
            Give(entry, OwnText(entry));
            // Null on a server or while no server peer exists, so no ask goes out then.
            var serverRpc = !IsServer && ZNet.instance != null ? ZNet.instance.GetServerPeer()?.m_rpc : null;
            if (_registeredOn != null && serverRpc != null)
            {
                serverRpc.Register<ZPackage>(_dText, OnText);
                AskTexts(serverRpc);
            }
        }

        // the local text changed: it applies at once unless the server's does, and
        // a server sends it again to the players who asked for it
        public void TextChanged(string key)
        {
            // Unknown keys are ignored.
            var t = _texts.FirstOrDefault(x => x.Key == key);
            if (t == null) return;
            t.Packed = null;          // whatever was packed now is the old text
            // While the server's text is in use, the new local text waits until RestoreTexts.
            if (!t.FromServer) Give(t, OwnText(t));
            // On the server the resend waits for Update, so that several changes within
            // ChangeSendGap go out once.
            if (IsServer) { t.Pending = true; _textPending = true; }
        }

        public bool TextFromServer(string key) => _texts.Any(x => x.Key == key && x.FromServer);

        /// <summary>
        /// Must run every frame. A session change is handled first, so flags left from the old
        /// session are cleared before anything is sent on the new one.
        /// </summary>
        public void Update()
        {
            var rpc = ZRoutedRpc.instance;
            // A different instance, or null, means a connection began or ended: the old session's
            // values, texts, handlers and state are all undone before the new registration.
            if (rpc != _registeredOn)
            {
                Unregister();
                Restore();
                RestoreTexts(true);
                _changePending = false;
                _textPending = false;
                SetServer(ServerMod.NotConnected, null, 0);
                if (rpc != null) Register(rpc);
            }
            float now = Time.unscaledTime;
            if (_changePending && now >= _nextChangeSend) SendChange();
            if (_textPending && now >= _nextTextSend) SendTexts();
            if (_outbox.Count > 0) Pump();
            // Only a client with an ask outstanding counts down here; a hello moves it to
            // Installed and SetServer stops the clock.
            if (Server == ServerMod.Checking && _askedAt >= 0f && now - _askedAt > AnswerWait)
            {
                if (_guardedPieces.Count + _guardedRecipes.Count > 0)
                    _log?.LogWarning("The server didn't answer: " + _name + " isn't installed there (or its copy is older than 2026-10-11), so its pieces and items can't be made on this server.");
                else _log?.LogInfo("The server didn't answer: " + _name + " isn't installed there, or its copy is older" + (FromServer ? " (its settings apply)." : " (your own settings apply)."));
                SetServer(ServerMod.Missing, null, 0);
            }

            // Every frame that sees the flag moves the reload one second on, so a burst of writes
            // gives one reload a second after the last.
            if (_fileTouched) { _fileTouched = false; _reloadAt = now + 1f; }
            if (_reloadAt >= 0f && now >= _reloadAt)
            {
                _reloadAt = -1f;
                ReloadFile();
            }

            // Admin rights can change with no message, so the read-only state is checked again
            // once a second.
            if (FromServer && now >= _nextAdminCheck)
            {
                _nextAdminCheck = now + 1f;
                ShowReadOnly();
            }
        }

        /// <summary>
        /// Server texts are dropped here without reapplying the player's own, unlike the session
        /// change in Update; the last instance gone also removes the Save patch.
        /// </summary>
        public void Dispose()
        {
            Unregister();
            Restore();
            RestoreTexts(false);
            SetServer(ServerMod.NotConnected, null, 0);
            foreach (var e in _entries) Unsubscribe(e);
            _entries.Clear();
            _texts.Clear();
            try { _watcher?.Dispose(); } catch (Exception) { }
            _watcher = null;
            Live.Remove(this);
            if (Live.Count == 0) UnpatchSave();
        }

        // --- talking ---

        private void Register(ZRoutedRpc rpc)
        {
            Forget(rpc, _send); Forget(rpc, _ask);
            rpc.Register<ZPackage>(_send, OnRoutedValues);
            rpc.Register(_ask, OnRoutedAsk);
            rpc.m_onNewPeer += OnNewPeer;
            _registeredOn = rpc;
            if (IsServer)
            {
                foreach (var peer in ZNet.instance.GetPeers())
                {
                    ListenTo(peer);
                    peer?.m_rpc?.Invoke(_dAgain);
                }
            }
            else if (ZNet.instance != null)
            {
                SetServer(ServerMod.Checking, null, 0);
                if (ZNet.instance.GetServerPeer() != null) AskServer();
            }
        }

        /// <summary>
        /// Removes the direct handlers from every current peer's connection and clears all
        /// per-session server lists and the outbox.
        /// </summary>
        private void Unregister()
        {
            if (_registeredOn == null) return;
            _registeredOn.m_onNewPeer -= OnNewPeer;
            Forget(_registeredOn, _send); Forget(_registeredOn, _ask);
            if (ZNet.instance != null)
                foreach (var peer in ZNet.instance.GetPeers())
                    if (peer?.m_rpc != null)
                        foreach (var n in new[] { _dAsk, _dHello, _dSend, _edit, _dTextAsk, _dText, _dAgain })
                            ForgetDirect(peer.m_rpc, n);
            _directPeers.Clear();
            _textPeers.Clear();
            _outbox.Clear();
            _directSeen = false;
            _registeredOn = null;
        }

        /// <summary>
        /// Reaches the private handler table by reflection and removes the entry under the name's
        /// stable hash; if the field can't be found, nothing happens.
        /// </summary>
        private static void Forget(ZRoutedRpc rpc, string name)
        {
            var functions = AccessTools.Field(typeof(ZRoutedRpc), "m_functions")?.GetValue(rpc) as IDictionary;
            functions?.Remove(name.GetStableHashCode());
        }
        private static void ForgetDirect(ZRpc rpc, string name)
        {
            var functions = AccessTools.Field(typeof(ZRpc), "m_functions")?.GetValue(rpc) as IDictionary;
            functions?.Remove(name.GetStableHashCode());
        }

        private static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

        /// <summary>
        /// On the server a new peer gets handlers, then hello and values directly, then the values
        /// routed as well. On a client only the peer that is the server triggers an ask.
        /// </summary>
        private void OnNewPeer(long uid)
        {
            if (IsServer)
            {
                var peer = ZNet.instance.GetPeer(uid);
                ListenTo(peer);
                if (peer?.m_rpc != null) SendDirect(peer.m_rpc);
                SendRouted(uid);
            }
            else if (ZNet.instance != null && ZNet.instance.GetServerPeer()?.m_uid == uid)
                AskServer();
        }

        /// <summary>
        /// The server-side handlers on one peer's connection: asks, admin edits and text asks.
        /// </summary>
        private void ListenTo(ZNetPeer peer)
        {
            if (peer?.m_rpc == null) return;
            peer.m_rpc.Register(_dAsk, OnDirectAsk);
            peer.m_rpc.Register<ZPackage>(_edit, OnEdit);
            peer.m_rpc.Register<ZPackage>(_dTextAsk, OnTextAsk);
        }

        /// <summary>
        /// Marks the connection as direct, so SendChange later uses the direct channel for it.
        /// </summary>
        private void OnDirectAsk(ZRpc rpc)
        {
            if (!IsServer) return;
            _directPeers.Add(rpc);
            SendDirect(rpc);
        }

        private void OnRoutedAsk(long sender)
        {
            if (IsServer) SendRouted(sender);
        }

        /// <summary>
        /// Hello layout: protocol int, version string, admin bool. Values follow only when there
        /// are entries.
        /// </summary>
        private void SendDirect(ZRpc rpc)
        {
            var hello = new ZPackage();
            hello.Write(Protocol);
            hello.Write(Version);
            string address = rpc.GetSocket()?.GetHostName();
            // Admin is checked by the socket's host name; an empty name counts as not admin.
            hello.Write(!string.IsNullOrEmpty(address) && ZNet.instance.IsAdmin(address));
            rpc.Invoke(_dHello, hello);
            if (_entries.Count > 0) rpc.Invoke(_dSend, Values());
        }

        private void SendRouted(long target)
        {
            if (ZRoutedRpc.instance != null && _entries.Count > 0)
                ZRoutedRpc.instance.InvokeRoutedRPC(target, _send, Values());
        }

        /// <summary>
        /// Layout: count, then section, key and value as a TOML string per entry. A float entry
        /// General/Range of 12.5 gives "General", "Range", "12.5".
        /// </summary>
        private ZPackage Values()
        {
            var pkg = new ZPackage();
            pkg.Write(_entries.Count);
            foreach (var entry in _entries)
            {
                pkg.Write(entry.Definition.Section);
                pkg.Write(entry.Definition.Key);
                pkg.Write(TomlTypeConverter.ConvertToString(entry.BoxedValue, entry.SettingType));
            }
            return pkg;
        }

        /// <summary>
        /// Registers the client's handlers on the server connection before asking, so the answer
        /// has somewhere to land. It also sends a routed ask, whose answer applies only until a
        /// direct hello arrives; an exception from that routed call is swallowed.
        /// </summary>
        private void AskServer()
        {
            var server = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
            if (server?.m_rpc == null) return;
            // Starts the AnswerWait countdown that Update checks.
            _askedAt = Time.unscaledTime;
            server.m_rpc.Register<ZPackage>(_dHello, OnDirectHello);
            server.m_rpc.Register<ZPackage>(_dSend, OnDirectValues);
            server.m_rpc.Register<ZPackage>(_dText, OnText);
            server.m_rpc.Register(_dAgain, OnAskAgain); // the server asks us again here
            server.m_rpc.Invoke(_dAsk);
            AskTexts(server.m_rpc);
            try { ZRoutedRpc.instance?.InvokeRoutedRPC(server.m_uid, _ask); }
            catch (Exception) { }
        }

        /// <summary>
        /// Only messages on the current server peer's connection are taken; on a server this is
        /// always false.
        /// </summary>
        private static bool IsServerConnection(ZRpc rpc) =>
            !IsServer && ZNet.instance?.GetServerPeer()?.m_rpc == rpc;

        // the server's mod registered after we connected: ask it again
        private void OnAskAgain(ZRpc rpc)
        {
            // Asks directly and for texts again; the routed ask and handler registration from
            // AskServer are not repeated.
            if (!IsServerConnection(rpc)) return;
            rpc.Invoke(_dAsk);
            AskTexts(rpc);
        }

        /// <summary>
        /// Reads protocol and version, and the admin bool when bytes remain.
        /// </summary>
        private void OnDirectHello(ZRpc rpc, ZPackage pkg)
        {
            if (!IsServerConnection(rpc)) return;
            try
            {
                int protocol = pkg.ReadInt();
                string version = pkg.ReadString();
                // whether we are on its admin list; an older server doesn't send it
                _adminConnection = pkg.GetPos() < pkg.Size() && pkg.ReadBool() ? rpc : null;
                // There is no warning when the version equals ours or the one already recorded.
                // Example: we have 1.2 and the server 1.3; the first hello warns and records 1.3,
                // and a second hello after an ask-again stays quiet.
                if (version != Version && version != ServerVersion)
                    _log?.LogWarning("The server has " + _name + " " + version + ", you have " + Version + ": some things may not match. Use the same version as the server.");
                _directSeen = true;
                SetServer(ServerMod.Installed, version, protocol);
            }
            catch (Exception e) { _log?.LogWarning("Could not read the server's hello: " + e.Message); }
        }

        private void OnDirectValues(ZRpc rpc, ZPackage pkg)
        {
            if (!IsServerConnection(rpc)) return;
            TakeValues(pkg);
        }

        // the fallback while the server hasn't answered directly
        private void OnRoutedValues(long sender, ZPackage pkg)
        {
            if (_directSeen || IsServer) return;
            var server = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
            if (server != null && server.m_uid == sender) TakeValues(pkg);
        }

        /// <summary>
        /// Takes each triple. An unknown key or a value that won't convert is skipped, and any
        /// other value is recorded as the server's and applied if it differs. The logged count is
        /// all server values so far, not this batch. If reading fails partway, the values already
        /// applied stay.
        /// </summary>
        private void TakeValues(ZPackage pkg)
        {
            try
            {
                int count = pkg.ReadInt();
                var changed = new List<string>();
                for (int i = 0; i < count; i++)
                {
                    string section = pkg.ReadString(), key = pkg.ReadString(), text = pkg.ReadString();
                    var entry = _entries.FirstOrDefault(x => x.Definition.Section == section && x.Definition.Key == key);
                    if (entry == null) continue;
                    object value;
                    try { value = TomlTypeConverter.ConvertToValue(text, entry.SettingType); }
                    catch (Exception) { continue; }
                    if (!_own.ContainsKey(entry)) _own[entry] = entry.BoxedValue;   // the saved value: kept once, until restored
                    _server[entry] = value;
                    // An equal value is recorded but not set, so the plugin's own listeners hear
                    // only real changes.
                    if (!Equals(entry.BoxedValue, value))
                    {
                        Apply(entry, value);
                        changed.Add(section + "/" + key + " = " + text);
                    }
                }
                _log?.LogInfo($"Settings from the server apply while you play here ({ _server.Count})" + (changed.Count > 0 ? ": " + string.Join(", ", changed.ToArray()) : ""));
                ShowReadOnly();
            }
            catch (Exception e) { _log?.LogWarning("Could not read the server's settings: " + e.Message); }
        }

        /// <summary>
        /// Writes the value with SaveOnConfigSet off, so the file is not rewritten, and with
        /// _applying on, so OnChanged ignores it; both go back even if a listener throws.
        /// </summary>
        private void Apply(ConfigEntryBase e, object value)
        {
            bool save = _config.SaveOnConfigSet;
            _applying = true;
            try { _config.SaveOnConfigSet = false; e.BoxedValue = value; }
            finally { _config.SaveOnConfigSet = save; _applying = false; }
        }

        /// <summary>
        /// Puts every remembered own value back and forgets the server's; with no server values it
        /// does nothing.
        /// </summary>
        private void Restore()
        {
            if (_server.Count == 0) return;
            foreach (var kv in _own) Apply(kv.Key, kv.Value);
            _own.Clear();
            _server.Clear();
            ShowReadOnly();
            _log?.LogInfo("Your own settings apply again");
        }

        /// <summary>
        /// A local change to a server-set entry is either sent to the server as an edit (an admin,
        /// not during our own reload) or kept as the player's own; either way the server's value
        /// goes straight back into memory until the server answers. On the server, a change
        /// schedules a send to all peers.
        /// </summary>
        private void OnChanged(object sender, EventArgs args)
        {
            if (_applying || !(sender is ConfigEntryBase entry)) return;
            if (_server.TryGetValue(entry, out object fromServer))
            {
                if (!_reloading && CanEditServer) SendEdit(entry);
                else _own[entry] = entry.BoxedValue;   // an edit off the file, or one the server won't take: keep it
                Apply(entry, fromServer);
                return;
            }
            if (IsServer)
            {
                _changePending = true;
                // The first change after a quiet gap goes at once; later ones inside the gap wait
                // for Update.
                if (Time.unscaledTime >= _nextChangeSend) SendChange();
            }
        }

        // --- the server's own values change ---

        private void SendChange()
        {
            // The gap restarts on every call, even where nothing is sent.
            _changePending = false;
            _nextChangeSend = Time.unscaledTime + ChangeSendGap;
            if (!IsServer) return;
            foreach (var peer in ZNet.instance.GetPeers())
            {
                if (peer?.m_rpc == null) continue;
                if (_directPeers.Contains(peer.m_rpc)) { if (_entries.Count > 0) peer.m_rpc.Invoke(_dSend, Values()); }
                else SendRouted(peer.m_uid);
            }
        }

        // an admin's edit: one value, one message to the server
        private void SendEdit(ConfigEntryBase entry)
        {
            // The value sent is the one just typed; OnChanged then puts the server's back, and the
            // server's answer arrives as new values for everyone.
            var server = ZNet.instance?.GetServerPeer();
            if (server?.m_rpc == null) return;
            var pkg = new ZPackage();
            pkg.Write(entry.Definition.Section);
            pkg.Write(entry.Definition.Key);
            pkg.Write(TomlTypeConverter.ConvertToString(entry.BoxedValue, entry.SettingType));
            server.m_rpc.Invoke(_edit, pkg);
            _log?.LogInfo("Asked the server to set " + entry.Definition.Section + "/" + entry.Definition.Key);
        }

        /// <summary>
        /// Checks the sender against the admin list by host name. A non-admin gets the current
        /// values back; an unknown key is ignored; a value that won't convert throws and is logged.
        /// </summary>
        private void OnEdit(ZRpc rpc, ZPackage pkg)
        {
            try
            {
                if (!IsServer) return;
                string address = rpc.GetSocket()?.GetHostName() ?? "";
                var from = ZNet.instance.GetPeers().FirstOrDefault(p => p.m_rpc == rpc);
                string section = pkg.ReadString(), key = pkg.ReadString(), text = pkg.ReadString();
                if (!ZNet.instance.IsAdmin(address))
                {
                    _log?.LogWarning((from?.m_playerName ?? address) + " tried to change " + section + "/" + key + " but isn't on the admin list");
                    if (_entries.Count > 0) rpc.Invoke(_dSend, Values());   // what he sees is what there is
                    return;
                }
                var entry = _entries.FirstOrDefault(x => x.Definition.Section == section && x.Definition.Key == key);
                if (entry == null) return;
                // SettingChanged gives out the whole mod's settings
                entry.BoxedValue = TomlTypeConverter.ConvertToValue(text, entry.SettingType);
                _log?.LogInfo("Admin " + (from?.m_playerName ?? address) + " set " + section + "/" + key + " = " + text);
            }
            catch (Exception e) { _log?.LogWarning("Could not take an admin's change: " + e.Message); }
        }

        // The settings screen reads the ReadOnly tag when it builds its rows, so an
        // open window stays as it is.
        private void ShowReadOnly()
        {
            bool on = FromServer && !CanEditServer;
            if (on == _readOnlyShown) return;
            _readOnlyShown = on;
            foreach (var entry in _entries)
                foreach (var tag in entry.Description?.Tags ?? new object[0])
                    if (IsManagerAttributes(tag))
                        try { AccessTools.Field(tag.GetType(), "ReadOnly")?.SetValue(tag, on ? (object)true : null); }
                        catch (Exception) { }
        }

        /// <summary>
        /// By type name, so a plugin's own copy of this class counts as well.
        /// </summary>
        private static bool IsManagerAttributes(object tag) =>
            tag != null && tag.GetType().Name == "ConfigurationManagerAttributes";

        // --- texts: the server's text applies while the mod is on the server; the
        // file on disk stays what the player wrote.

        private sealed class SyncedText
        {
            public string Key;
            public Func<string> Own;
            public Action<string> Use;
            public string Given;
            public bool FromServer;
            public bool Pending;
            public byte[] Packed;
            public bool TooBig;
            public MemoryStream Incoming;
            public int NextPart;
        }

        /// <summary>
        /// One text going to one connection: Next is the index of the next part to send, out of
        /// Parts.
        /// </summary>
        private sealed class Sending
        {
            public ZRpc Rpc;
            public string Key;
            public byte[] Data;
            public int Next;
            public int Parts;
        }

        /// <summary>
        /// If Own throws, the last text given stands, or an empty one when none was.
        /// </summary>
        private string OwnText(SyncedText t)
        {
            try { return t.Own() ?? ""; }
            catch (Exception e) { _log?.LogWarning("Could not read " + t.Key + ": " + e.Message); return t.Given ?? ""; }
        }

        /// <summary>
        /// The same text as last time doesn't call Use again; Given is recorded even when Use
        /// throws.
        /// </summary>
        private void Give(SyncedText t, string text)
        {
            if (t.Given != null && t.Given == text) return;
            t.Given = text;
            try { t.Use(text); }
            catch (Exception e) { _log?.LogWarning("Could not use " + t.Key + ": " + e); }
        }

        // drop what the server put in (and a reception in progress); with give,
        // the player's own text applies again
        private void RestoreTexts(bool give)
        {
            // Any partial reception is dropped for every text, whether it came from the server or
            // not.
            foreach (var t in _texts)
            {
                t.Incoming = null;
                if (!t.FromServer) continue;
                t.FromServer = false;
                if (give) { Give(t, OwnText(t)); _log?.LogInfo("Your own " + t.Key + " applies again"); }
            }
        }

        // tell the server which texts we want
        private void AskTexts(ZRpc server)
        {
            // Layout: count, then each key; with no texts, nothing is sent.
            if (_texts.Count == 0 || server == null) return;
            var pkg = new ZPackage();
            pkg.Write(_texts.Count);
            foreach (var t in _texts) pkg.Write(t.Key);
            server.Invoke(_dTextAsk, pkg);
        }

        // a player's ask: remember the keys it wants (adding to earlier asks) and
        // send those texts
        private void OnTextAsk(ZRpc rpc, ZPackage pkg)
        {
            try
            {
                if (!IsServer) return;
                int count = pkg.ReadInt();
                var keys = new HashSet<string>();
                for (int i = 0; i < count && i < 1000; i++)
                {
                    string key = pkg.ReadString();
                    if (_texts.Any(x => x.Key == key)) keys.Add(key);
                }
                if (_textPeers.TryGetValue(rpc, out var old)) keys.UnionWith(old);
                foreach (var gone in _textPeers.Keys.Where(r => !r.IsConnected()).ToList()) _textPeers.Remove(gone);
                _textPeers[rpc] = keys;
                foreach (var t in _texts)
                    if (keys.Contains(t.Key)) SendText(rpc, t);
            }
            catch (Exception e) { _log?.LogWarning("Could not answer a player's ask for server data: " + e.Message); }
        }

        // a text changed on the server: send it again to everyone who wants it
        private void SendTexts()
        {
            _textPending = false;
            _nextTextSend = Time.unscaledTime + ChangeSendGap;
            // Pending flags are cleared here; on a server each pending text goes to every
            // connected peer that asked for its key.
            if (!IsServer) return;
            foreach (var t in _texts)
            {
                if (!t.Pending) continue;
                t.Pending = false;
                foreach (var peer in ZNet.instance.GetPeers())
                    if (peer?.m_rpc != null && _textPeers.TryGetValue(peer.m_rpc, out var keys) && keys.Contains(t.Key))
                        SendText(peer.m_rpc, t);
            }
        }

        /// <summary>
        /// A text that is too big sends nothing. Any send of the same key to the same connection is
        /// dropped, since the new one starts at part 0, which the receiver treats as a restart.
        /// Even empty data makes one part.
        /// </summary>
        private void SendText(ZRpc rpc, SyncedText t)
        {
            byte[] data = Packed(t);
            if (data == null) return;
            _outbox.RemoveAll(s => s.Rpc == rpc && s.Key == t.Key);
            int parts = Math.Max(1, (data.Length + PartSize - 1) / PartSize);
            _outbox.Add(new Sending { Rpc = rpc, Key = t.Key, Data = data, Parts = parts });
            Pump();
        }

        private void Pump()
        {
            // Back to front, so RemoveAt doesn't skip the next entry.
            for (int i = _outbox.Count - 1; i >= 0; i--)
            {
                var s = _outbox[i];
                try
                {
                    // Part layout: key, index, total, bytes.
                    while (s.Next < s.Parts && s.Rpc.IsConnected() && s.Rpc.GetSocket().GetSendQueueSize() < PaceBelow)
                    {
                        int offset = s.Next * PartSize;
                        int count = Math.Min(PartSize, s.Data.Length - offset);
                        var slice = new byte[count];
                        Buffer.BlockCopy(s.Data, offset, slice, 0, count);
                        var pkg = new ZPackage();
                        pkg.Write(s.Key);
                        pkg.Write(s.Next);
                        pkg.Write(s.Parts);
                        pkg.Write(slice);
                        s.Rpc.Invoke(_dText, pkg);
                        s.Next++;
                    }
                    // Finished sends and lost connections leave the outbox; the rest go on at the
                    // next Update.
                    if (s.Next >= s.Parts || !s.Rpc.IsConnected()) _outbox.RemoveAt(i);
                }
                catch (Exception e)
                {
                    _outbox.RemoveAt(i);
                    _log?.LogWarning("Could not send " + s.Key + " to a player: " + e.Message);
                }
            }
        }

        // pack (and gzip, when long) once per text
        private byte[] Packed(SyncedText t)
        {
            if (t.Packed == null)
            {
                string text = OwnText(t);
                var plain = new ZPackage();
                plain.Write(text);
                var pkg = new ZPackage();
                bool zip = text.Length > CompressFrom;
                pkg.Write(zip);
                if (zip) pkg.WriteCompressed(plain);
                else pkg.Write(plain);
                t.Packed = pkg.GetArray();
                t.TooBig = t.Packed.Length > MaxBytes;
                string sizes = $"{t.Packed.Length / 1024} KB" + (zip ? $" gzipped ({text.Length / 1024} KB of text)" : "");
                if (t.TooBig)
                    _log?.LogError($"{t.Key} is too big to send to players ({sizes}, at most {MaxBytes / 1048576} MB): they keep their own.");
                else if (t.Packed.Length > WarnBytes)
                    _log?.LogWarning($"{t.Key} is big to send to every player who joins ({sizes}): it takes about {t.Packed.Length / 153600f:0} s of their connection, and their world loads slower meanwhile.");
            }
            return t.TooBig ? null : t.Packed;
        }

        private void OnText(ZRpc rpc, ZPackage pkg)
        {
            if (!IsServerConnection(rpc)) return;
            SyncedText t = null;
            try
            {
                string key = pkg.ReadString();
                int part = pkg.ReadInt();
                int parts = pkg.ReadInt();
                byte[] slice = pkg.ReadByteArray();
                t = _texts.FirstOrDefault(x => x.Key == key);
                if (t == null) return;
                // The bounds allow up to 129 parts, and a part index outside the total is refused.
                if (parts < 1 || parts > 129 || part < 0 || part >= parts) throw new InvalidDataException($"part {part} of {parts}");
                // Part 0 always starts a new reception, even in the middle of one.
                if (part == 0) { t.Incoming = new MemoryStream(); t.NextPart = 0; }   // a restart: take it over
                // A missing start or a skipped part throws, which drops the partial text; the next
                // part 0 starts over.
                if (t.Incoming == null || part != t.NextPart) throw new InvalidDataException($"part {part} came out of order");
                t.Incoming.Write(slice, 0, slice.Length);
                t.NextPart = part + 1;
                if (part < parts - 1) return;
                var packed = new ZPackage(t.Incoming.ToArray());
                t.Incoming = null;
                // Undoes Packed's layout: the zip bool chooses compressed or plain.
                var inner = packed.ReadBool() ? packed.ReadCompressedPackage() : packed.ReadPackage();
                string text = inner.ReadString();
                t.FromServer = true;
                Give(t, text);
                _log?.LogInfo($"The server's {key} applies while you play here ({text.Length / 1024} KB)");
            }
            catch (Exception e)
            {
                if (t != null) t.Incoming = null;
                _log?.LogWarning("Could not read the server's data" + (t != null ? " for " + t.Key : "") + ": " + e.Message);
            }
        }

        /// <summary>
        /// Guard and ServerChanged run only when the state or version changes; a new protocol
        /// number alone is stored quietly.
        /// </summary>
        private void SetServer(ServerMod state, string version, int protocol)
        {
            if (state != ServerMod.Checking) _askedAt = -1f;
            if (state != ServerMod.Installed) _adminConnection = null;
            bool changed = state != Server || version != ServerVersion;
            Server = state; ServerVersion = version; _serverProtocol = protocol;
            if (!changed) return;
            Guard();
            try { ServerChanged?.Invoke(); } catch (Exception e) { _log?.LogWarning("ServerChanged: " + e); }
        }

        /// <summary>
        /// Guarded pieces and recipes are on only while not connected or with the mod on the
        /// server, and off while Checking or Missing. The local player's build list is refreshed
        /// only when something flipped.
        /// </summary>
        private void Guard()
        {
            bool on = Server == ServerMod.NotConnected || Server == ServerMod.Installed;
            bool any = false;
            foreach (var g in _guardedPieces)
            {
                var piece = g != null ? g.GetComponent<Piece>() : null;
                if (piece != null && piece.m_enabled != on) { piece.m_enabled = on; any = true; }
            }
            foreach (var r in _guardedRecipes)
                if (r != null && r.m_enabled != on) { r.m_enabled = on; any = true; }
            if (any && Player.m_localPlayer != null)
                try { UpdateAvailablePieces?.Invoke(Player.m_localPlayer, null); } catch (Exception) { }
        }

        // --- the file: the player's own values stay in it while the server's apply ---

        private static readonly MethodInfo UpdateAvailablePieces =
            AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList");
        /// <summary>
        /// Every instance alive; the Save patch picks those whose ConfigFile is being saved.
        /// </summary>
        private static readonly List<ServerSettings> Live = new List<ServerSettings>();

        /// <summary>
        /// Watches the config file's directory for that file name. The events, on the watcher's
        /// thread, only set the flag; if the watcher can't be made, edits wait for a restart.
        /// </summary>
        private void WatchFile()
        {
            try
            {
                string path = _config.ConfigFilePath;
                _watcher = new FileSystemWatcher(Path.GetDirectoryName(path), Path.GetFileName(path))
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                };
                // some editors write a new file and replace the old one
                FileSystemEventHandler touched = (s, e) => _fileTouched = true;
                _watcher.Changed += touched;
                _watcher.Created += touched;
                _watcher.Renamed += (s, e) => _fileTouched = true;
                _watcher.EnableRaisingEvents = true;
            }
            catch (Exception e) { _log?.LogWarning("Edits to the config file apply after a restart (can't watch it: " + e.Message + ")"); }
        }

        // read the finished text (try again later while it can't be read) and
        // reload once per new text
        private void ReloadFile()
        {
            // An unreadable file that still exists is tried again a second later, and a missing
            // file is left alone.
            string text = ReadFile(_config.ConfigFilePath);
            if (text == null) { if (File.Exists(_config.ConfigFilePath)) _reloadAt = Time.unscaledTime + 1f; return; }
            // The same text as last read, or as our own Save wrote (AfterSave records it), causes
            // no reload.
            if (text == _fileText) return;
            _fileText = text;
            bool save = _config.SaveOnConfigSet;
            // With _reloading on, OnChanged keeps file edits to server-set entries as the player's
            // own rather than sending them as edits.
            _reloading = true;
            try
            {
                _config.SaveOnConfigSet = false;
                _config.Reload();
            }
            catch (Exception e) { _log?.LogWarning("Could not read the edited config file (check the line you changed): " + e.Message); }
            finally { _config.SaveOnConfigSet = save; _reloading = false; }
        }

        // BepInEx's Save writes the values in memory: have it write the player's
        // own values, and put the server's back afterwards.
        private void PatchSave()
        {
            try
            {
                _saveHarmony = new Harmony(_send + ".save");
                _saveHarmony.Patch(AccessTools.Method(typeof(ConfigFile), "Save"),
                    prefix: new HarmonyMethod(typeof(ServerSettings), nameof(BeforeSave)),
                    finalizer: new HarmonyMethod(typeof(ServerSettings), nameof(AfterSave)));
            }
            catch (Exception e) { _log?.LogWarning("Could not keep the server's values out of your config file: " + e.Message); }
        }

        private static void UnpatchSave()
        {
            try { _saveHarmony?.UnpatchAll(_saveHarmony.Id); } catch (Exception) { }
            _saveHarmony = null;
        }
        private static Harmony _saveHarmony;

        // the player's own values go into the file
        private static void BeforeSave(ConfigFile __instance)
        {
            foreach (var mine in Live)
            {
                if (mine._config != __instance) continue;
                foreach (var kv in mine._own) SetQuietly(kv.Key, kv.Value);
            }
        }

        // the server's values back in memory; the file's text is now our own
        private static Exception AfterSave(ConfigFile __instance, Exception __exception)
        {
            foreach (var mine in Live)
            {
                if (mine._config != __instance) continue;
                foreach (var kv in mine._server) SetQuietly(kv.Key, kv.Value);
                mine._fileText = ReadFile(__instance.ConfigFilePath);
            }
            return __exception;
        }

        /// <summary>
        /// Null when the file is missing or can't be read; ReloadFile uses that to try again.
        /// </summary>
        private static string ReadFile(string path)
        {
            try { return File.Exists(path) ? File.ReadAllText(path) : null; }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Writes the entry's private typed field directly: no SettingChanged and no save, and
        /// nothing at all if the field isn't found.
        /// </summary>
        private static void SetQuietly(ConfigEntryBase e, object value)
            => AccessTools.Field(e.GetType(), "_typedValue")?.SetValue(e, value);

        /// <summary>
        /// Searches this assembly for a BepInPlugin whose GUID is the guid or a dotted prefix of
        /// it: "my.mod.extra" finds plugin "my.mod". Types that fail to load are skipped.
        /// </summary>
        private static BepInPlugin PluginOf(string guid)
        {
            Type[] types;
            try { types = typeof(ServerSettings).Assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            foreach (var type in types)
                foreach (BepInPlugin info in type.GetCustomAttributes(typeof(BepInPlugin), false))
                    if (info.GUID == guid || guid.StartsWith(info.GUID + ".")) return info;
            return null;
        }

        private void Unsubscribe(ConfigEntryBase e)
        {
            // A new delegate with the same target and method equals the one subscribed in Add, so
            // this removes it.
            var evt = e.GetType().GetEvent("SettingChanged");
            evt?.RemoveEventHandler(e, new EventHandler(OnChanged));
        }
    }
}
