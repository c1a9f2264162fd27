using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using UnityEngine;
using PeldeBex.Core;

namespace PeldeBex.Heimdall
{
    /// <summary>
    /// Lives on the client. The list opens with a portal's tag prompt and goes when the
    /// prompt goes.
    ///
    /// What is on screen is one list: whatever the server last sent, shown as it arrived,
    /// or, when no answer comes in time, the tags of the portals this player has stood
    /// near. Which portals were visited sits in the config folder, one file per world and
    /// player; their ids go with each request so the server can keep the list to them.
    /// </summary>
    public static class HeimdallControl
    {
        /// <summary>
        /// Replaced as a whole by SetRows and never edited in place. Version goes up with each
        /// replacement, so a reader compares Version rather than the list.
        /// </summary>
        public static List<TagRow> Rows { get; private set; } = new List<TagRow>();
        public static string Note { get; private set; } = "";

        /// <summary>"server", or "visited" when the answer never came.</summary>
        public static string Source { get; private set; } = "";

        /// <summary>Bumped when the list changes, so the showing side redraws.</summary>
        public static int Version { get; private set; }

        public const float NearRadius = 10f;
        /// <summary>
        /// Seconds of unscaled time. Tick falls back to the visited set once strictly more than
        /// this has passed since Open asked.
        /// </summary>
        public const float AnswerTimeout = 1f;
        /// <summary>
        /// An answer younger than this is shown at once on Open and no request is sent. For
        /// example, reopening 0.4 s after an answer reuses it.
        /// </summary>
        public const float AnswerReuse = 1f;
        public const string NoteVisitedOnly = "Only portals you have visited";
        public const string NoteAsking = "Asking the server...";
        public const string NoteEmpty = "No other portal tags yet";

        private static TeleportWorld _portal;
        private static string _ownTag;
        /// <summary>
        /// Only read while _waiting is true, and Open always sets it before then.
        /// </summary>
        private static float _askedAt = -1f;
        private static bool _waiting;

        private static ListAnswer _lastAnswer;
        /// <summary>
        /// Far enough in the past that the first Open never counts as within AnswerReuse: now -
        /// (-100) is at least 100 seconds.
        /// </summary>
        private static float _lastAnswerAt = -100f;
        public static int AnswersReceived { get; private set; }

        private static VisitedTags _visited;
        private static string _visitedPath;
        /// <summary>
        /// Set only when the set changes. _saveAt is fixed when this flips to true, so further
        /// changes do not push the save back.
        /// </summary>
        private static bool _visitedDirty;
        private static float _saveAt;

        /// <summary>Set only by the tests: a test that drives HeimdallControl.Open by hand
        /// would otherwise have its answers raced by the answer a real server sends back.</summary>
        internal static bool IgnoreAnswersForTest;

        /// <summary>True while the prompt for the portal the list was opened at is showing.</summary>
        public static bool IsOpen
        {
            // Closing the prompt, or queuing another sign in it, ends IsOpen before Tick has
            // cleared _portal.
            get { return _portal != null && PromptFor(_portal); }
        }

        private static bool PromptFor(TeleportWorld portal)
        {
            var input = TextInput.instance;
            // Identity check: the prompt must be queued for this very portal, not merely some
            // sign.
            return input != null && input.m_panel != null && input.m_panel.activeSelf
                && object.ReferenceEquals(input.m_queuedSign, portal);
        }

        public static void Reset()
        {
            Close();
            // Saved before the path and set are cleared, because SaveVisited needs both.
            SaveVisited();
            _visited = null;
            _visitedPath = null;
            _lastAnswer = null;
            _lastAnswerAt = -100f;
            AnswersReceived = 0;
        }

        public static void Open(TeleportWorld portal)
        {
            try
            {
                _portal = portal;
                var zdo = portal != null && portal.m_nview != null ? portal.m_nview.GetZDO() : null;
                // Null when there is no ZDO, and "" when the portal has no tag. Both go on to
                // TagList.Build.
                _ownTag = zdo != null ? zdo.GetString(ZDOVars.s_tag, "") : null;

                if (zdo != null)
                {
                    // Opening a portal's prompt records that portal as visited, without the
                    // distance check of NoticeNear.
                    Notice(zdo);
                }

                var now = Time.unscaledTime;
                _askedAt = now;
                if (_lastAnswer != null && now - _lastAnswerAt < AnswerReuse)
                {
                    Show(_lastAnswer.Tags, _lastAnswer.ShareAll ? "" : NoteVisitedOnly, "server");
                    _waiting = false;
                    return;
                }

                // Clears the previous portal's rows first, so nothing stale shows while the
                // request is out.
                SetRows(new List<TagRow>(), NoteAsking, "");
                _waiting = true;
                var visited = Visited();
                // The _waiting check keeps the fallback from replacing an answer that arrived
                // while SendRequest ran. A false return falls back at once instead of after the
                // timeout.
                if (!Net.SendRequest(visited != null ? visited.Ids() : new List<PortalId>()) && _waiting)
                {
                    _waiting = false;
                    ShowVisited();
                }
            }
            catch (Exception e)
            {
                Log.Warning("The tag list could not open: " + e.Message);
                // Leaves no half-opened state behind when anything above throws.
                Close();
            }
        }

        public static void Close()
        {
            _portal = null;
            _ownTag = null;
            _waiting = false;
            // Skipped when already empty, so a repeated Close does not bump Version and force a
            // redraw.
            if (Rows.Count > 0 || Note.Length > 0)
            {
                SetRows(new List<TagRow>(), "", "");
            }
        }

        internal static void OnAnswer(ListAnswer answer)
        {
            // Every answer is kept for reuse; it is shown only while a portal waits for it.
            if (IgnoreAnswersForTest)
            {
                return;
            }
            // Counts every accepted answer, including those that arrive with no list open.
            AnswersReceived++;
            _lastAnswer = answer;
            _lastAnswerAt = Time.unscaledTime;
            // An answer that arrives after the timeout has already shown the visited set is kept
            // for reuse but does not replace what is on screen.
            if (_portal == null || !_waiting)
            {
                return;
            }

            _waiting = false;
            Show(answer.Tags, answer.ShareAll ? "" : NoteVisitedOnly, "server");
        }

        public static void Tick()
        {
            var now = Time.unscaledTime;

            if (_portal != null && !PromptFor(_portal))
            {
                Close();
            }

            if (_waiting && now - _askedAt > AnswerTimeout)
            {
                _waiting = false;
                ShowVisited();
            }

            // Writes the pending save from Tick. OnDestroy catches whatever is still dirty at
            // shutdown.
            if (_visitedDirty && now >= _saveAt)
            {
                SaveVisited();
            }
        }

        /// <summary>
        /// Put the tag's prompt text in the field and confirm it through the game's own
        /// handler, exactly as typing the text would.
        /// </summary>
        public static bool Pick(string tag)
        {
            var input = TextInput.instance;
            if (input == null || !IsOpen || input.m_inputField == null)
            {
                return false;
            }

            var text = TagList.ForPrompt(tag);
            // A tag with no prompt text picks nothing and leaves the prompt open.
            if (text.Length == 0)
            {
                return false;
            }

            // The text must be in the field before OnEnter, which confirms whatever the field
            // holds. Close follows because the prompt is done.
            input.m_inputField.text = text;
            Log.Debug("Picked the tag '" + text + "' from the list.");
            input.OnEnter();
            Close();
            return true;
        }

        private static void ShowVisited()
        {
            var visited = Visited();
            var player = Player.m_localPlayer;
            if (visited == null || player == null)
            {
                // Shows the visited note rather than NoteEmpty, since Show is not reached here.
                SetRows(new List<TagRow>(), NoteVisitedOnly, "visited");
                return;
            }

            var here = player.transform.position;
            Show(TagList.Count(visited.Spots(), here.x, here.z), NoteVisitedOnly, "visited");
        }

        private static void Show(List<TagCount> counts, string note, string source)
        {
            var cfg = Plugin.Cfg;
            // The visited note stays in place for an empty list. NoteEmpty only fills an empty
            // note.
            var rows = TagList.Build(counts, _ownTag, cfg.ShowPaired.Value, cfg.Sort.Value);
            if (rows.Count == 0 && note.Length == 0)
            {
                note = NoteEmpty;
            }

            SetRows(rows, note, source);
        }

        private static void SetRows(List<TagRow> rows, string note, string source)
        {
            Rows = rows;
            Note = note;
            Source = source;
            Version++;
        }

        // ---- which portals have been visited ---------------------------------------

        // Stand within ten metres of a portal and it counts as seen, together with the
        // portal it is connected to.
        internal static void NoticeNear(TeleportWorld portal)
        {
            var player = Player.m_localPlayer;
            if (player == null || portal == null || portal.m_nview == null)
            {
                return;
            }

            var zdo = portal.m_nview.GetZDO();
            // Squared distance against NearRadius squared, avoiding a square root.
            if (zdo == null ||
                (zdo.GetPosition() - player.transform.position).sqrMagnitude > NearRadius * NearRadius)
            {
                return;
            }

            Notice(zdo);
            // The connected portal is recorded too, however far away it stands.
            var other = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
            if (!other.IsNone())
            {
                var otherZdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(other) : null;
                if (otherZdo != null)
                {
                    Notice(otherZdo);
                }
            }
        }

        private static void Notice(ZDO zdo)
        {
            var visited = Visited();
            if (visited == null)
            {
                return;
            }

            var p = zdo.GetPosition();
            // Record returns true only when the set changed. Only then is a save scheduled.
            if (visited.Record(new PortalId(zdo.m_uid.UserID, zdo.m_uid.ID),
                zdo.GetString(ZDOVars.s_tag, ""), p.x, p.z))
            {
                if (!_visitedDirty)
                {
                    _visitedDirty = true;
                    _saveAt = Time.unscaledTime + 5f;
                }
            }
        }

        public static VisitedTags Visited()
        {
            var znet = ZNet.instance;
            var player = Player.m_localPlayer;
            if (znet == null || player == null)
            {
                return null;
            }

            // With no world name there is no file, so nothing is recorded and the fallback list is
            // empty.
            var world = znet.GetWorldName();
            if (string.IsNullOrEmpty(world))
            {
                return null;
            }

            long id;
            // A GetWorldUID that throws is treated like having no world.
            try { id = znet.GetWorldUID(); }
            catch (Exception) { return null; }

            // One file per world name, world id and player id, in a folder under the BepInEx
            // config folder.
            var path = Path.Combine(Path.Combine(Paths.ConfigPath, "PeldeBex.Heimdall"),
                VisitedTags.FileName(world, id, player.GetPlayerID()));
            // The loaded set is reused as long as the path is unchanged.
            if (_visited != null && path == _visitedPath)
            {
                return _visited;
            }

            // A different world or player reads their own file. Save the outgoing set first;
            // SaveVisited does nothing unless it is dirty.
            SaveVisited();

            _visitedPath = path;
            // A missing or unreadable file still leaves an empty set, so later visits are recorded
            // and written back.
            _visited = new VisitedTags();
            try
            {
                if (File.Exists(path))
                {
                    int skipped;
                    _visited = VisitedTags.Parse(File.ReadAllText(path), out skipped);
                    if (skipped > 0)
                    {
                        Log.Warning("Skipped " + skipped + " unreadable lines in "
                            + Path.GetFileName(path) + ".");
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warning("Could not read the visited portals: " + e.Message);
            }

            return _visited;
        }

        public static void SaveVisited()
        {
            if (!_visitedDirty || _visited == null || string.IsNullOrEmpty(_visitedPath))
            {
                return;
            }

            // Cleared before writing. A failed write is not retried until the set changes again.
            _visitedDirty = false;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_visitedPath));
                // The whole text goes to a .tmp file first and is then moved into place.
                var tmp = _visitedPath + ".tmp";
                File.WriteAllText(tmp, _visited.Serialize());
                if (File.Exists(_visitedPath))
                {
                    File.Delete(_visitedPath);
                }
                File.Move(tmp, _visitedPath);
            }
            catch (Exception e)
            {
                Log.Warning("Could not save the visited portals: " + e.Message);
            }
        }

        public static string VisitedPath { get { return _visitedPath; } }
    }
}
