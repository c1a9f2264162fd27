using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using PeldeBex.Core;

namespace PeldeBex.Heimdall
{
    /// <summary>
    /// The list, parked under the game's own tag prompt in the same visual language as it, and
    /// switched on for exactly as long as that prompt is.
    /// </summary>
    /// <remarks>
    /// It is inactive while the prompt is closed, not merely empty. Everything a person can do with
    /// it is a mouse click on a row, a scroll, or a gamepad walk over the rows; it never sends a key.
    /// </remarks>
    internal static class TagPanel
    {
        /// <summary>
        /// Sizes here are in the canvas's units; Place multiplies them by the screen scale before
        /// asking for room.
        /// </summary>
        public const float Width = 300f;
        public const float MaxHeight = 380f;
        public const float MinHeight = 120f;
        /// <summary>
        /// KeepInView and the content height both assume that every row, header or tag, is exactly
        /// this tall.
        /// </summary>
        public const float RowHeight = 26f;
        public const float Pad = 10f;
        public const float HeaderHeight = 46f;

        private static readonly Color TagColor = new Color(1f, 0.92f, 0.75f);
        private static readonly Color PairedColor = new Color(0.75f, 0.72f, 0.66f, 0.7f);
        private static readonly Color WhereColor = new Color(0.85f, 0.8f, 0.7f, 0.85f);
        private static readonly Color GroupColor = new Color(1f, 0.75f, 0.35f);
        private static readonly Color Highlight = new Color(1f, 0.8f, 0.4f, 0.22f);

        /// <summary>Where the list is on screen while it shows, and zero otherwise.</summary>
        internal static Rect ScreenRectOfPanel { get; private set; }

        /// <summary>Where the prompt was last measured on screen.</summary>
        internal static Rect ScreenRectOfPrompt { get; private set; }

        /// <summary>A selectable row, kept between draws so the list is not rebuilt on every LateUpdate.</summary>
        private sealed class Row
        {
            public GameObject Go;
            public RectTransform Rt;
            public Image Back;
            public Button Button;
            public TextMeshProUGUI Tag;
            public TextMeshProUGUI Where;
            // What choosing this row gives the prompt: null on the group headers, which are not choices.
            public string Value;
        }

        private static readonly List<Row> _rows = new List<Row>();
        /// <summary>
        /// The prompt instance the objects were built under; a different instance forces a rebuild.
        /// </summary>
        private static TextInput _builtFor;
        private static RectTransform _root;
        private static CanvasGroup _group;
        private static RectTransform _content;
        private static RectTransform _viewport;
        private static ScrollRect _scroll;
        private static TextMeshProUGUI _title;
        private static TextMeshProUGUI _note;
        private static TMP_FontAsset _font;
        private static int _drawnVersion = -1;
        private static int _shownRows;
        /// <summary>
        /// Index into _rows of the gamepad highlight, or -1 for none. Header rows count as indices
        /// too.
        /// </summary>
        private static int _selected = -1;

        /// <summary>Which place the list was put, for the log and for anyone who has to say where it went.</summary>
        internal static string LastWhere { get; private set; } = "";

        private static Area _lastBox;
        /// <summary>
        /// The number of consecutive frames on which the chosen box stayed within half a pixel of
        /// the one before.
        /// </summary>
        private static int _sameFrames;
        /// <summary>
        /// This buffer is reused for GetWorldCorners so that measuring every frame allocates
        /// nothing.
        /// </summary>
        private static readonly Vector3[] _corners = new Vector3[4];

        /// <summary>
        /// Alpha is only ever set to 0 or 1 in this class, so the half mark simply reads it as on
        /// or off.
        /// </summary>
        internal static bool Visible => _group != null && _group.alpha > 0.5f;

        public static void LateTick()
        {
            TextInput input = TextInput.instance;
            // A closed prompt hides the list but keeps its objects, so reopening reuses them.
            if (!HeimdallControl.IsOpen || input == null)
            {
                Hide();
                return;
            }
            try
            {
                // A null _root also covers the case where Unity destroyed the list along with the
                // prompt panel it is parented to.
                if (_builtFor != input || _root == null) { Build(input); }
                if (_drawnVersion != HeimdallControl.Version) { Draw(); }
                // This runs after Draw, which clears the selection whenever the rows change, so
                // the walk always indexes the current rows.
                Gamepad();
                // Place comes last because the height it asks for depends on how many rows were
                // just drawn.
                Place(input);
            }
            catch (Exception e)
            {
                // The list is dropped rather than left half-built; the prompt itself is not touched.
                Log.Warning("The tag list could not be drawn; the prompt works as before. " + e.Message);
                Destroy();
                HeimdallControl.Close();
            }
        }

        private static void Hide()
        {
            // Alpha is written only when it changes.
            if (_group != null && _group.alpha != 0f)
            {
                _group.alpha = 0f;
                _group.blocksRaycasts = false;
            }
            // Resetting the frame count makes the next opening wait for a stable place again.
            _sameFrames = 0;
            // The gamepad's highlight is cleared with the selection, so a reopened list shows none.
            if (_selected >= 0 && _selected < _rows.Count) { _rows[_selected].Back.color = new Color(0f, 0f, 0f, 0f); }
            _selected = -1;
            ScreenRectOfPanel = Rect.zero;
            // The list is deactivated, not only made transparent, as the class remarks require.
            if (_root != null && _root.gameObject.activeSelf) { _root.gameObject.SetActive(false); }
        }

        private static void Build(TextInput input)
        {
            // Destroy first, so a list built under an earlier prompt is not left behind and no
            // state carries over.
            Destroy();

            RectTransform panel = (RectTransform)input.m_panel.transform;
            _builtFor = input;
            _font = input.m_topic != null ? input.m_topic.font : null;

            _root = new GameObject("HeimdallTagList", typeof(RectTransform)).GetComponent<RectTransform>();
            // The root is a child of the prompt panel, so it goes away whenever the panel does.
            _root.SetParent(panel, false);
            _root.anchorMin = _root.anchorMax = new Vector2(0.5f, 0.5f);
            // The root is anchored at the panel centre with a top-left pivot; Place subtracts the
            // panel's centre for exactly this reason.
            _root.pivot = new Vector2(0f, 1f);
            _root.sizeDelta = new Vector2(Width, MaxHeight);

            _group = _root.gameObject.AddComponent<CanvasGroup>();
            // The list stays invisible and lets clicks through until Place has seen its box hold
            // still.
            _group.alpha = 0f;
            _group.blocksRaycasts = false;

            Image back = _root.gameObject.AddComponent<Image>();
            Image frame = FrameImage(input);
            if (frame != null)
            {
                // The prompt frame's own sprite, so the list looks like part of the same dialog.
                back.sprite = frame.sprite;
                back.type = frame.type;
                back.color = frame.color;
                back.material = frame.material;
                // Copied so a sliced border is drawn with the same thickness as the prompt's.
                back.pixelsPerUnitMultiplier = frame.pixelsPerUnitMultiplier;
            }
            else
            {
                back.color = new Color(0.1f, 0.08f, 0.06f, 0.92f);
            }

            _title = Text(_root, "Title", 18f, GroupColor, TextAlignmentOptions.TopLeft);
            Anchor(_title.rectTransform, Pad, Pad, Width - 2f * Pad, 22f);
            _title.text = "Portal tags";

            _note = Text(_root, "Note", 14f, WhereColor, TextAlignmentOptions.TopLeft);
            // The note sits under the title, 32 units down from the top.
            Anchor(_note.rectTransform, Pad, HeaderHeight - 14f, Width - 2f * Pad, 20f);

            GameObject view = new GameObject("Viewport", typeof(RectTransform));
            _viewport = view.GetComponent<RectTransform>();
            _viewport.SetParent(_root, false);
            _viewport.anchorMin = Vector2.zero;
            _viewport.anchorMax = Vector2.one;
            _viewport.pivot = new Vector2(0f, 1f);
            _viewport.offsetMin = new Vector2(Pad, Pad);
            // The top offset keeps the rows below the header: 46 + 10 = 56 units down.
            _viewport.offsetMax = new Vector2(-Pad, -HeaderHeight - 10f);
            view.AddComponent<RectMask2D>();
            view.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f);

            GameObject content = new GameObject("Content", typeof(RectTransform));
            _content = content.GetComponent<RectTransform>();
            _content.SetParent(_viewport, false);
            _content.anchorMin = new Vector2(0f, 1f);
            _content.anchorMax = new Vector2(1f, 1f);
            _content.pivot = new Vector2(0f, 1f);
            _content.anchoredPosition = Vector2.zero;
            // The height is zero until Draw sets it from the rows.
            _content.sizeDelta = Vector2.zero;

            // The ScrollRect sits on the root, so the wheel scrolls from anywhere over the list,
            // header included.
            _scroll = _root.gameObject.AddComponent<ScrollRect>();
            _scroll.viewport = _viewport;
            _scroll.content = _content;
            _scroll.horizontal = false;
            _scroll.vertical = true;
            _scroll.movementType = ScrollRect.MovementType.Clamped;
            _scroll.scrollSensitivity = RowHeight;
            _scroll.inertia = false;

            // The rows are drawn on the same tick that built the objects.
            _drawnVersion = -1;
            _root.gameObject.SetActive(false);
            Log.Debug("Tag list built.");
        }

        private static Image FrameImage(TextInput input)
        {
            RectTransform frame = PromptFrame(input);
            Image image = frame != null ? frame.GetComponent<Image>() : null;
            // Falls back from the frame to the panel, and to none at all, in which case Build uses
            // a plain dark colour.
            if (image != null && image.sprite != null) { return image; }
            image = input.m_panel.GetComponent<Image>();
            return image != null && image.sprite != null ? image : null;
        }

        /// <summary>
        /// The rectangle the prompt draws around its title and box: the child of the panel that holds
        /// the input field, with the panel itself standing in if there is no such child.
        /// </summary>
        private static RectTransform PromptFrame(TextInput input)
        {
            Transform t = input.m_inputField != null ? input.m_inputField.transform : null;
            if (t == null) { return (RectTransform)input.m_panel.transform; }
            // Climbs to the panel's direct child. If the field is not under the panel at all, the
            // panel itself is returned.
            while (t.parent != null && t.parent != input.m_panel.transform) { t = t.parent; }
            return t.parent == input.m_panel.transform ? (RectTransform)t : (RectTransform)input.m_panel.transform;
        }

        private static TextMeshProUGUI Text(Transform parent, string name, float size, Color color, TextAlignmentOptions align)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            TextMeshProUGUI t = go.AddComponent<TextMeshProUGUI>();
            if (_font != null) { t.font = _font; }
            t.fontSize = size;
            t.color = color;
            t.alignment = align;
            // No wrapping plus an ellipsis keeps every text on its single row.
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.overflowMode = TextOverflowModes.Ellipsis;
            // Texts do not take raycasts, so a click on a label reaches the row's Image and
            // Button.
            t.raycastTarget = false;
            return t;
        }

        private static void Anchor(RectTransform rt, float x, float y, float w, float h)
        {
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            // y is measured downward from the top, hence the minus sign.
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
        }

        private static Row NewRow(int index)
        {
            GameObject go = new GameObject("Row" + index, typeof(RectTransform));
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.SetParent(_content, false);

            Image back = go.AddComponent<Image>();
            back.color = new Color(0f, 0f, 0f, 0f);

            Button button = go.AddComponent<Button>();
            button.targetGraphic = back;
            ColorBlock colors = button.colors;
            // The tint multiplies the image's colour, so the normal one is white and the gamepad's
            // highlight, set on the image, shows.
            colors.normalColor = new Color(1f, 1f, 1f, 1f);
            colors.highlightedColor = Highlight;
            colors.selectedColor = new Color(1f, 1f, 1f, 0f);
            colors.pressedColor = new Color(1f, 0.8f, 0.4f, 0.40f);
            colors.colorMultiplier = 1f;
            button.colors = colors;
            // Unity's own navigation is off; the gamepad walk in Gamepad moves between rows
            // instead.
            button.navigation = new Navigation { mode = Navigation.Mode.None };

            Row row = new Row { Go = go, Rt = rt, Back = back, Button = button };
            row.Tag = Text(rt, "Tag", 17f, TagColor, TextAlignmentOptions.Left);
            row.Where = Text(rt, "Where", 13f, WhereColor, TextAlignmentOptions.Right);

            // Value is read at click time, so a reused row always picks what it shows now. Headers
            // hold null and do nothing.
            button.onClick.AddListener(() =>
            {
                try { if (!string.IsNullOrEmpty(row.Value)) { HeimdallControl.Pick(row.Value); } }
                catch (Exception e) { Log.Warning("Picking a tag failed; type it instead. " + e.Message); }
            });

            return row;
        }

        /// <summary>Presses one of the tag rows by the same path a click takes.</summary>
        internal static bool ClickRow(string tag)
        {
            if (!Visible) { return false; }
            for (int i = 0; i < _shownRows && i < _rows.Count; i++)
            {
                Row row = _rows[i];
                // Headers fail the interactable check even when the tag asked for is null.
                if (row.Value != tag || !row.Go.activeInHierarchy || !row.Button.interactable) { continue; }
                row.Button.onClick.Invoke();
                return true;
            }
            return false;
        }

        /// <summary>What the rows hold right now.</summary>
        internal static string[] DrawnRows()
        {
            List<string> lines = new List<string>();
            for (int i = 0; i < _shownRows && i < _rows.Count; i++)
            {
                lines.Add(_rows[i].Tag.text + (string.IsNullOrEmpty(_rows[i].Where.text) ? "" : " | " + _rows[i].Where.text));
            }
            return lines.ToArray();
        }

        private static void Draw()
        {
            _drawnVersion = HeimdallControl.Version;
            _note.text = HeimdallControl.Note;
            List<TagRow> data = HeimdallControl.Rows;

            float y = 0f;
            int shown = 0;
            float inner = Width - 2f * Pad;
            TagGroup? lastGroup = null;
            foreach (TagRow r in data)
            {
                if (lastGroup != r.Group)
                {
                    lastGroup = r.Group;
                    // Headers take slots in _rows, so _shownRows counts them and a row index is
                    // not a TagRow index.
                    Row head = RowAt(shown++);
                    head.Value = null;
                    head.Button.interactable = false;
                    head.Tag.text = r.Group == TagGroup.Waiting ? "Waiting for a partner" : "Paired";
                    // Colour and size are set on every draw because an object that was a tag row
                    // last time may be a header now, and the reverse.
                    head.Tag.color = GroupColor;
                    head.Tag.fontSize = 14f;
                    head.Where.text = "";
                    Lay(head, y, inner);
                    y += RowHeight;
                }
                Row row = RowAt(shown++);
                row.Value = r.Tag;
                row.Button.interactable = true;
                // The count is shown only when more than two portals hold the tag.
                row.Tag.text = Plain(r.Tag) + (r.OverPaired ? "  <size=13>(" + r.Count + " portals, only two pair)</size>" : "");
                row.Tag.color = r.Group == TagGroup.Waiting ? TagColor : PairedColor;
                row.Tag.fontSize = 17f;
                row.Where.text = r.Where;
                Lay(row, y, inner);
                y += RowHeight;
            }

            // Surplus rows are deactivated, not destroyed, and wait in the pool for a longer list.
            for (int i = shown; i < _rows.Count; i++) { _rows[i].Go.SetActive(false); }
            _shownRows = shown;
            // Each row adds 26 units: two headers and ten tags make 312.
            _content.sizeDelta = new Vector2(0f, y);
            // A redraw always scrolls back to the top.
            _content.anchoredPosition = Vector2.zero;
            // A selection from the last list is not necessarily a row of this one.
            if (_selected >= 0 && _selected < _rows.Count) { _rows[_selected].Back.color = new Color(0f, 0f, 0f, 0f); }
            _selected = -1;
        }

        private static Row RowAt(int i)
        {
            // The pool grows on demand and never shrinks.
            while (_rows.Count <= i) { _rows.Add(NewRow(_rows.Count)); }
            Row row = _rows[i];
            if (!row.Go.activeSelf) { row.Go.SetActive(true); }
            return row;
        }

        private static void Lay(Row row, float y, float inner)
        {
            row.Rt.pivot = row.Rt.anchorMin = row.Rt.anchorMax = new Vector2(0f, 1f);
            row.Rt.anchoredPosition = new Vector2(0f, -y);
            row.Rt.sizeDelta = new Vector2(inner, RowHeight);
            // The Where column takes 130 units only when it has text; otherwise the tag gets the
            // whole width.
            float whereW = string.IsNullOrEmpty(row.Where.text) ? 0f : 130f;
            // With an inner width of 280, a row with a place gives the tag 142 units at x 4, and
            // the place sits at x 146.
            Anchor(row.Tag.rectTransform, 4f, 0f, inner - whereW - 8f, RowHeight);
            Anchor(row.Where.rectTransform, inner - whereW - 4f, 0f, whereW, RowHeight);
        }

        /// <summary>
        /// A tag is player text, so its rich text is stripped and the rest set off in noparse, and a
        /// word of rich text in one cannot reshape the row.
        /// </summary>
        private static string Plain(string tag)
        {
            string t = tag ?? "";
            string bare = t.RemoveRichTextTags();
            // Removing "</noparse>" from the text keeps a tag from ending the noparse block early.
            return "<noparse>" + bare.Replace("</noparse>", "") + "</noparse>";
        }

        /// <summary>
        /// A gamepad walks the rows with the D-pad, skipping the group headers, and presses the chosen
        /// row with X the way a mouse click does.
        /// </summary>
        private static void Gamepad()
        {
            if (!ZInput.IsGamepadActive() || _shownRows == 0) { return; }
            int step = ZInput.GetButtonDown("JoyDPadDown") ? 1 : ZInput.GetButtonDown("JoyDPadUp") ? -1 : 0;
            if (step != 0)
            {
                int next = _selected;
                // The walk tries at most _shownRows steps, wrapping at both ends, so it cannot
                // loop forever. From -1, down reaches the first tag and up reaches the last row.
                for (int tries = 0; tries < _shownRows; tries++)
                {
                    next += step;
                    if (next < 0) { next = _shownRows - 1; }
                    if (next >= _shownRows) { next = 0; }
                    if (!string.IsNullOrEmpty(_rows[next].Value)) { break; }
                }
                // The old highlight is cleared before the new one is painted.
                if (_selected >= 0 && _selected < _rows.Count) { _rows[_selected].Back.color = new Color(0f, 0f, 0f, 0f); }
                _selected = next;
                _rows[next].Back.color = Highlight;
                KeepInView(next);
            }
            if (_selected >= 0 && ZInput.GetButtonDown("JoyButtonX") && !string.IsNullOrEmpty(_rows[_selected].Value))
            {
                // This call is not wrapped like the click path, so an exception here reaches
                // LateTick, which drops the whole list.
                HeimdallControl.Pick(_rows[_selected].Value);
            }
        }

        private static void KeepInView(int i)
        {
            float view = _viewport.rect.height;
            float top = i * RowHeight;
            // The content's y is how far it is scrolled down. For a 200-unit view and row 10, the
            // row's top is 260, so y becomes 286 - 200 = 86.
            float y = _content.anchoredPosition.y;
            if (top < y) { y = top; }
            else if (top + RowHeight > y + view) { y = top + RowHeight - view; }
            _content.anchoredPosition = new Vector2(0f, y);
        }

        /// <summary>Finds room on screen for the list beside the prompt, and shows it once its place has held for a frame.</summary>
        private static void Place(TextInput input)
        {
            RectTransform panel = (RectTransform)input.m_panel.transform;
            Canvas canvas = panel.GetComponentInParent<Canvas>()?.rootCanvas;
            // An overlay canvas needs a null camera for RectTransformUtility conversions.
            Camera cam = canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;

            Rect p = ScreenRect(PromptFrame(input), cam);
            if (p.width > Screen.width * 0.8f && p.height > Screen.height * 0.8f)
            {
                // The first frame before layout has run is a full-screen rectangle, and reserving that
                // would leave no room, so the input field and the title stand in for it.
                p = ScreenRect((RectTransform)input.m_inputField.transform, cam);
                if (input.m_topic != null) { p = Union(p, ScreenRect(input.m_topic.rectTransform, cam)); }
            }
            ScreenRectOfPrompt = p;

            // The margins and the height are in the screen's pixels while the panel sizes itself in
            // the canvas's units, so the scale between the two is what turns one into the other.
            float scale = panel.rect.height > 1f ? ScreenRect(panel, cam).height / panel.rect.height : 1f;
            if (scale <= 0f) { scale = 1f; }

            // Always room for at least one row: no rows gives 92, clamped up to 120; 12 rows give
            // 378; 13 rows give 404, clamped down to 380.
            float height = Mathf.Clamp(HeaderHeight + 2f * Pad + Mathf.Max(1, _shownRows) * RowHeight, MinHeight, MaxHeight);
            // Everything passed here is in screen pixels, including the 12-unit margin and the
            // minimum height.
            PanelChoice c = PanelSpot.Choose(
                new Area(0f, 0f, Screen.width, Screen.height),
                new Area(p.x, p.y, p.width, p.height),
                Width * scale, height * scale, 12f * scale, MinHeight * scale);
            LastWhere = c.Where;

            if (!_root.gameObject.activeSelf) { _root.gameObject.SetActive(true); }
            // The chosen height is turned back into canvas units; the width stays Width.
            _root.sizeDelta = new Vector2(Width, c.Box.H / scale);
            Vector2 local;
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    panel, new Vector2(c.Box.X, c.Box.Top), cam, out local))
            {
                Rect r = panel.rect;
                // The point is relative to the panel's pivot, while the root is anchored at the
                // panel centre, so the centre is subtracted.
                _root.anchoredPosition = local - new Vector2(r.center.x, r.center.y);
            }

            bool stable = Mathf.Abs(c.Box.X - _lastBox.X) < 0.5f && Mathf.Abs(c.Box.Y - _lastBox.Y) < 0.5f
                && Mathf.Abs(c.Box.W - _lastBox.W) < 0.5f && Mathf.Abs(c.Box.H - _lastBox.H) < 0.5f;
            _lastBox = c.Box;
            _sameFrames = stable ? _sameFrames + 1 : 0;

            // The list shows only from the first frame its box matched the previous one, and never
            // with a box under one pixel tall.
            bool show = _sameFrames >= 1 && c.Box.H >= 1f;
            if (show && _group.alpha != 1f) { _group.alpha = 1f; _group.blocksRaycasts = true; }
            else if (!show && _group.alpha != 0f) { _group.alpha = 0f; _group.blocksRaycasts = false; }
            ScreenRectOfPanel = show ? new Rect(c.Box.X, c.Box.Y, c.Box.W, c.Box.H) : Rect.zero;
        }

        private static Rect ScreenRect(RectTransform rt, Camera cam)
        {
            rt.GetWorldCorners(_corners);
            Vector2 a = RectTransformUtility.WorldToScreenPoint(cam, _corners[0]);
            Vector2 b = RectTransformUtility.WorldToScreenPoint(cam, _corners[2]);
            // Min and max keep the rectangle's size positive whichever way the corners land on
            // screen.
            return Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
        }

        private static Rect Union(Rect a, Rect b)
        {
            return Rect.MinMaxRect(Mathf.Min(a.xMin, b.xMin), Mathf.Min(a.yMin, b.yMin), Mathf.Max(a.xMax, b.xMax), Mathf.Max(a.yMax, b.yMax));
        }

        public static void Destroy()
        {
            // Unity destroys the object at the end of the frame. The references are cleared now so
            // the next tick rebuilds instead of using it.
            if (_root != null) { UnityEngine.Object.Destroy(_root.gameObject); }
            _root = null;
            _group = null;
            _content = null;
            _viewport = null;
            _scroll = null;
            _builtFor = null;
            // The rows were children of the root and go with it, so only the list of references is
            // emptied.
            _rows.Clear();
            _drawnVersion = -1;
            _shownRows = 0;
            _sameFrames = 0;
            _selected = -1;
            ScreenRectOfPanel = Rect.zero;
        }
    }
}
