/*
 * Builds and runs a territory management window at runtime, placed under the inventory GUI's root
 * canvas and styled by copying that GUI's sprites, buttons and scrollbar where they exist. Open
 * discards any earlier window, checks access, builds a panel with a title, a tab strip, a
 * scrolling content area and a footer, then calls Refresh. Refresh destroys the content rows and
 * rebuilds them for the active tab. Every method shares static fields: the land id, the tab index,
 * unsaved name/biome/paint drafts and a state fingerprint that lets Refresh skip rebuilds when
 * nothing shown has changed. No change is applied locally; controls send requests through
 * TerritoryNet.Request, and Tick closes the window when the player dies, loses access or walks out
 * of range.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
namespace Territory
{
    internal static class TerritoryMenu
    {
        /// <summary>
        /// Width and Height are the panel's unscaled design size, NoticeSeconds is how long a
        /// status message stays, and ScrollbarSpace is the right inset the viewport gets when the
        /// scrollbar is shown.
        /// </summary>
        const float Width = 640f, Height = 760f, NoticeSeconds = 4f, ScrollbarSpace = 26f;
        static GameObject _root;
        static RectTransform _panel, _content, _viewport;
        static ScrollRect _scroll;
        static Scrollbar _scrollbar;
        static TMP_Text _title, _status;
        static Button _close;
        static readonly List<Button> Tabs = new();
        /// <summary>
        /// Name-keyed cache of every loaded sprite, filled once on the first Open; for duplicate
        /// names the first sprite found is kept. Image falls back to it when the inventory GUI has
        /// no matching child to copy.
        /// </summary>
        static readonly Dictionary<string, Sprite> Sprites = new();
        static TMP_FontAsset _font;
        static InputAction _cancel;
        /// <summary>
        /// A null draft means no unsaved edit. _stateKey holds the fingerprint of the last drawn
        /// content, and an empty value forces the next Refresh to rebuild.
        /// </summary>
        static string _id = "", _stateKey = "", _nameDraft, _paintDraft;
        static Heightmap.Biome? _biomeDraft;
        /// <summary>
        /// _lastTab starts at -1, so the first Refresh treats the tab as newly chosen and scrolls
        /// to the top. _closedFrame records the frame in which an open menu was closed.
        /// </summary>
        static int _tab, _lastTab = -1, _closedFrame = -1;
        static float _noticeUntil;
        internal static bool IsOpen => _root != null && _root.activeSelf;
        /// <summary>
        /// Also true for the rest of the frame in which Close ran, so input checked later in that
        /// same frame is still blocked.
        /// </summary>
        internal static bool BlocksInput => IsOpen || _closedFrame == Time.frameCount;
        internal static void Open(string id)
        {
            // Closing first means every open starts from a new hierarchy with no drafts and no
            // stale references.
            Close();
            Land land = TerritoryState.Get(id);
            // Returns without any notice when the land is unknown or the local player is neither
            // an admin nor the owner.
            if (land == null || !CanOpen(land)) return;
            _id = id;
            _tab = 0;
            _lastTab = -1;
            _stateKey = "";
            _nameDraft = null;
            _biomeDraft = null;
            _paintDraft = null;
            _noticeUntil = 0f;

            InventoryGui inventory = InventoryGui.instance;
            Canvas host = inventory?.GetComponentInParent<Canvas>()?.rootCanvas;
            _font = inventory?.m_containerName?.font ?? MessageHud.instance?.m_messageText?.font;
            // Both the host canvas and a font are required. Without them, a HUD error is shown and
            // the method returns before the inventory is hidden.
            if (host == null || _font == null) { TerritoryHud.Notice(TerritoryText.L("$territory_err_ui")); return; }

            inventory.Hide();
            // The cache is only filled while it is empty, so the costly scan of all sprites runs
            // once per process.
            if (Sprites.Count == 0)
                foreach (Sprite sprite in Resources.FindObjectsOfTypeAll<Sprite>())
                    if (sprite != null && !Sprites.ContainsKey(sprite.name)) Sprites[sprite.name] = sprite;

            RectTransform rootRect = Rect("Territory Menu", host.transform);
            // The root stays inactive until the whole hierarchy is built, and is activated just
            // before the first layout pass.
            rootRect.gameObject.SetActive(false);
            _root = rootRect.gameObject;
            Stretch(rootRect, Vector2.zero, Vector2.zero);
            Image back = rootRect.gameObject.AddComponent<Image>();
            back.color = new Color(0f, 0f, 0f, 0.35f);
            // A nested Canvas with its own GraphicRaycaster lets the menu's controls receive
            // pointer events. overrideSorting is false, so the menu keeps the host canvas's sort
            // order.
            rootRect.gameObject.AddComponent<Canvas>().overrideSorting = false;
            rootRect.gameObject.AddComponent<GraphicRaycaster>();
            rootRect.gameObject.AddComponent<TerritoryMenuCancel>();

            _panel = Rect("Panel", rootRect);
            _panel.sizeDelta = new Vector2(Width, Height);
            // Image copies the look of the inventory panel's "Bkg" child if there is one, then
            // tries the cached sprite by name, then uses the flat fallback colour.
            Image(_panel, "Bkg", "woodpanel_512x512", new Color(0.12f, 0.08f, 0.05f, 0.98f));
            VerticalLayoutGroup layout = _panel.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(34, 34, 28, 28);
            layout.spacing = 10f;
            layout.childControlHeight = layout.childControlWidth = true;
            layout.childForceExpandHeight = false;
            layout.childForceExpandWidth = true;

            _title = Label(_panel, TerritoryText.L("$territory_menu_title"), 30f, TerritoryText.Gold, TextAlignmentOptions.Center, 44f, -1f);
            RectTransform tabs = Row(_panel, 44f, 6f);
            // Only admins get a fourth tab. Refresh and StateKey treat index 3 as the admin tab,
            // so the order of these labels matters.
            string[] labels = TerritoryState.LocalAdmin
                ? new[] { TerritoryText.L("$territory_tab_info"), TerritoryText.L("$territory_tab_members"), TerritoryText.L("$territory_tab_settings"), TerritoryText.L("$territory_tab_admin") }
                : new[] { TerritoryText.L("$territory_tab_info"), TerritoryText.L("$territory_tab_members"), TerritoryText.L("$territory_tab_settings") };
            for (int i = 0; i < labels.Length; i++)
            {
                // Copied so that each click handler keeps its own tab index rather than the final
                // value of the loop counter.
                int index = i;
                // 572 is the panel width minus its 34-pixel left and right padding, shared among
                // the tabs less 4 each. Four tabs give 572/4 - 4 = 139; three give about 186.67.
                Tabs.Add(Button(tabs, "Tab" + i, labels[i], () => SelectTab(index), 572f / labels.Length - 4f, 18f));
            }

            RectTransform inset = Rect("Inset", _panel);
            Image(inset, "sunken", "panel_interior_bkg_128", new Color(0f, 0f, 0f, 0.25f));
            // flexibleHeight 1 makes the inset take all the panel height left after the title,
            // tabs and footer.
            inset.gameObject.AddComponent<LayoutElement>().flexibleHeight = 1f;
            RectTransform scrollArea = Rect("ScrollArea", inset);
            Stretch(scrollArea, new Vector2(10f, 10f), new Vector2(-10f, -10f));
            _viewport = Rect("Viewport", scrollArea);
            Stretch(_viewport, Vector2.zero, Vector2.zero);
            // A nearly invisible image gives the viewport a raycast target, so scrolling over
            // empty space between rows still reaches the ScrollRect.
            _viewport.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.001f);
            _viewport.gameObject.AddComponent<RectMask2D>();
            // Content is anchored to the top and stretched sideways with its pivot on the top
            // edge. The ContentSizeFitter sets its height, so it grows downward.
            _content = Rect("Content", _viewport);
            _content.anchorMin = new Vector2(0f, 1f);
            _content.anchorMax = Vector2.one;
            _content.pivot = new Vector2(0.5f, 1f);
            _content.sizeDelta = Vector2.zero;
            VerticalLayoutGroup content = _content.gameObject.AddComponent<VerticalLayoutGroup>();
            content.spacing = 6f;
            content.padding = new RectOffset(10, 10, 8, 8);
            content.childControlHeight = content.childControlWidth = true;
            content.childForceExpandHeight = false;
            content.childForceExpandWidth = true;
            _content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            _scroll = scrollArea.gameObject.AddComponent<ScrollRect>();
            _scroll.content = _content;
            _scroll.viewport = _viewport;
            _scroll.horizontal = false;
            _scroll.movementType = ScrollRect.MovementType.Clamped;
            _scroll.scrollSensitivity = 30f;
            // The scrollbar is built here but is not yet linked to the ScrollRect; FitScroll links
            // it only when the content overflows.
            _scrollbar = Scrollbar(scrollArea);
            // Permanent stops the ScrollRect from showing or hiding the bar itself, because
            // FitScroll sets its visibility and the viewport inset together.
            _scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;

            RectTransform footer = Row(_panel, 46f, 10f);
            _status = Label(footer, "", 16f, TerritoryText.Gold, TextAlignmentOptions.MidlineLeft, 46f);
            _status.textWrappingMode = TextWrappingModes.Normal;
            _status.overflowMode = TextOverflowModes.Ellipsis;
            // The status text takes all the footer width not used by the Close button; long
            // notices wrap and then end in an ellipsis.
            _status.GetComponent<LayoutElement>().flexibleWidth = 1f;
            _close = Button(footer, "Close", TerritoryText.L("$territory_close"), Close, 160f);
            rootRect.gameObject.AddComponent<TerritoryMenuHost>();
            // Moved last among the host canvas's children so it draws above them.
            rootRect.SetAsLastSibling();
            rootRect.gameObject.SetActive(true);
            // Called after activation so the root rect has a real size to measure.
            Resize();
            Refresh(true);
            // Focuses the first tab so keyboard or gamepad navigation has a starting point.
            EventSystem.current?.SetSelectedGameObject(Tabs[0].gameObject);
            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();
            // The action is created once and reused across openings. It is enabled while the menu
            // is open, and Close disables it. Escape or the gamepad's east button closes the menu.
            if (_cancel == null)
            {
                _cancel = new InputAction("Territory Close", InputActionType.Button, "<Keyboard>/escape");
                _cancel.AddBinding("<Gamepad>/buttonEast");
                _cancel.performed += Cancel;
            }
            _cancel.Enable();
        }
        static void Cancel(InputAction.CallbackContext context) => Close();
        /// <summary>
        /// Unhooks and disposes the shared close action. The next Open creates a new one.
        /// </summary>
        internal static void DisposeInput()
        {
            if (_cancel == null) return;
            _cancel.performed -= Cancel;
            _cancel.Dispose();
            _cancel = null;
        }
        /// <summary>
        /// Can be called when nothing is open; it then only resets the fields. _closedFrame is
        /// stamped only if the menu was actually open.
        /// </summary>
        internal static void Close()
        {
            if (IsOpen) _closedFrame = Time.frameCount;
            _cancel?.Disable();
            if (_root != null)
            {
                _root.SetActive(false);
                // Deactivating first hides the menu at once, since Destroy only takes effect at
                // the end of the frame.
                UnityEngine.Object.Destroy(_root);
            }
            _root = null;
            _panel = _content = _viewport = null;
            _scroll = null;
            _scrollbar = null;
            _status = _title = null;
            _close = null;
            Tabs.Clear();
            _nameDraft = null;
            _biomeDraft = null;
            _paintDraft = null;
            _stateKey = "";
        }
        /// <summary>
        /// Scales the panel down evenly to fit 94% of the root rect, and never scales it above 1.
        /// For a 1280×720 root: min(1, 1203.2/640 = 1.88, 676.8/760 = 0.89) gives 0.89. A zero-size
        /// rect gives 0 and is skipped.
        /// </summary>
        internal static void Resize()
        {
            if (_root == null || _panel == null) return;
            Vector2 screen = ((RectTransform)_root.transform).rect.size;
            float scale = Mathf.Min(1f, screen.x * 0.94f / Width, screen.y * 0.94f / Height);
            if (scale > 0f) _panel.localScale = Vector3.one * scale;
        }
        internal static void Tick()
        {
            if (!IsOpen) return;
            Player player = Player.m_localPlayer;
            Land land = TerritoryState.Get(_id);
            // Closes without a notice when the player is missing or dead, the land is gone or
            // disabled, or access has been lost.
            if (player == null || player.IsDead() || land == null || !land.Enabled || !CanOpen(land)) Close();
            else if (Vector3.Distance(player.transform.position, TerritoryRuntime.TotemPosition(land)) > TerritoryNet.MaxDistance)
            { Close(); TerritoryHud.Notice(TerritoryText.L("$territory_menu_toofar")); }
            else if (_noticeUntil > 0f && Time.time >= _noticeUntil) SetStatus("", TerritoryText.Gold);
        }
        /// <summary>
        /// A confirmation key ending in saved discards the matching draft, so the next redraw shows
        /// the stored value. This happens even when the menu is closed. When the menu is not open,
        /// the text goes to the HUD instead, and keys beginning with $territory_err_ are shown in
        /// red.
        /// </summary>
        internal static void Notice(string key, params string[] args)
        {
            string text = TerritoryText.L(key, args);
            if (key == "$territory_saved") _nameDraft = null;
            if (key.StartsWith("$territory_terrain_saved", StringComparison.Ordinal)) { _biomeDraft = null; _paintDraft = null; }
            if (!IsOpen || _status == null) { TerritoryHud.Notice(text); return; }
            SetStatus(text, key.StartsWith("$territory_err_", StringComparison.Ordinal) ? TerritoryText.Red : TerritoryText.Gold);
        }
        /// <summary>
        /// Any non-empty text starts a NoticeSeconds timer. Empty text stops the timer.
        /// </summary>
        static void SetStatus(string text, Color color)
        {
            if (_status == null) return;
            _status.text = text;
            _status.color = color;
            _noticeUntil = text.Length > 0 ? Time.time + NoticeSeconds : 0f;
        }
        /// <summary>
        /// Admins can open any land. Anyone else must be the owner, and an empty owner id never
        /// matches, so unowned land is open to admins only.
        /// </summary>
        internal static bool CanOpen(Land land) => TerritoryState.LocalAdmin || (land.Owner.Length > 0 && land.Owner == Identity.Local);
        /// <summary>
        /// &amp;&amp; binds tighter than ||, so admins may edit any key, while owners may edit only
        /// the keys listed in Schema.OwnerFields.
        /// </summary>
        static bool CanEdit(Land land, string key) =>
            TerritoryState.LocalAdmin ||
            land.Owner.Length > 0 && land.Owner == Identity.Local && Schema.OwnerFields.Contains(key);
        /// <summary>
        /// Switching tabs clears the status line, forces a full rebuild and moves focus back to the
        /// chosen tab button.
        /// </summary>
        static void SelectTab(int index)
        { _tab = index; SetStatus("", TerritoryText.Gold); Refresh(true); if (index < Tabs.Count) EventSystem.current?.SetSelectedGameObject(Tabs[index].gameObject); }
        /// <summary>
        /// Fingerprint of everything the current tab shows. Tab 0 adds the owner's online name.
        /// Tabs 1 and 3 add the whole online list, sorted by id so dictionary order cannot trigger
        /// needless redraws; for example "1|sig|False|id|a=Ann,b=Bo". Drafts are not part of the
        /// key.
        /// </summary>
        static string StateKey(Land land)
        {
            string key = _tab + "|" + land.Signature + "|" + TerritoryState.LocalAdmin + "|" + Identity.Local;
            if (_tab == 0) return key + "|" + (TerritoryState.Online.TryGetValue(land.Owner, out string name) ? name : "");
            if (_tab == 1 || _tab == 3) return key + "|" + string.Join(",", TerritoryState.Online.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + "=" + p.Value));
            return key;
        }
        internal static void Refresh(bool redraw = false)
        {
            if (!IsOpen || _content == null || _scroll == null || _root == null) return;
            Land land = TerritoryState.Get(_id);
            if (land == null || !land.Enabled) { Close(); return; }
            // Falls back to the info tab if admin rights were lost while the menu was open, and
            // hides the admin tab button.
            if (_tab == 3 && !TerritoryState.LocalAdmin) _tab = 0;
            if (Tabs.Count > 3) Tabs[3].gameObject.SetActive(TerritoryState.LocalAdmin);
            string stateKey = StateKey(land);
            // Without redraw, an unchanged fingerprint returns early. Draft changes therefore
            // rebuild through RefreshNextFrame, which passes true.
            if (!redraw && stateKey == _stateKey) return;
            _stateKey = stateKey;

            GameObject current = EventSystem.current?.currentSelectedGameObject;
            // The selected control's name is kept if it lies anywhere in the menu. It is
            // reselected only if it was a content row, because those rows are about to be
            // destroyed.
            string selectedName = current != null && current.transform.IsChildOf(_root.transform) ? current.name : null;
            bool reselect = current != null && current.transform.IsChildOf(_content);
            // A vertical normalized position of 1 is the top: a new tab starts at the top, and the
            // same tab keeps its scroll position.
            float position = _tab != _lastTab ? 1f : _scroll.verticalNormalizedPosition;
            _lastTab = _tab;
            _scroll.StopMovement();
            // Runs backwards and detaches each child before Destroy, so the immediate layout
            // rebuild in FitScroll no longer counts the rows waiting to be destroyed.
            for (int i = _content.childCount - 1; i >= 0; i--)
            {
                GameObject child = _content.GetChild(i).gameObject;
                child.SetActive(false);
                child.transform.SetParent(null, false);
                UnityEngine.Object.Destroy(child);
            }
            if (_title != null) _title.text = land.Name;
            // The active tab's button is made non-interactable, which marks it as selected.
            for (int i = 0; i < Tabs.Count; i++) Tabs[i].interactable = i != _tab;
            switch (_tab)
            {
                case 0: Overview(land); break;
                case 1: Members(land); break;
                case 2: Settings(land); break;
                case 3: AdminTab(land); break;
            }
            // The content is sized before the saved position is restored, so that position applies
            // to the new height.
            FitScroll();
            _scroll.verticalNormalizedPosition = Mathf.Clamp01(position);
            if (reselect) Reselect(selectedName);
        }
        /// <summary>
        /// Prefers an interactable control with the same name anywhere in the menu; names such as
        /// "Remove:&lt;id&gt;" or "Toggle:PushAway" stay the same across rebuilds. Otherwise it
        /// takes the first interactable content control, then the Close button.
        /// </summary>
        static void Reselect(string name)
        {
            if (_root == null || _content == null || EventSystem.current == null) return;
            Selectable control = _root.GetComponentsInChildren<Selectable>()
                .FirstOrDefault(s => s.name == name && s.IsInteractable());
            control ??= _content.GetComponentsInChildren<Selectable>().FirstOrDefault(s => s.IsInteractable());
            EventSystem.current.SetSelectedGameObject(control != null ? control.gameObject : _close != null ? _close.gameObject : null);
        }

        static void Overview(Land land)
        {
            Header(TerritoryText.L("$territory_info_header"));
            Info(TerritoryText.L("$territory_info_owner"), TerritoryState.DisplayName(land, land.Owner));
            Info(TerritoryText.L("$territory_info_role"), Role(land));
            // The claimed area is a square, so Size is shown for both sides.
            Info(TerritoryText.L("$territory_info_area"), Meters(land.Number("Size")) + " × " + Meters(land.Number("Size")));
            Info(TerritoryText.L("$territory_info_border"), land.On("ProtectionBorderEnabled") ? Meters(land.Number("ProtectionBorderWidth")) : TerritoryText.L("$territory_disabled"));
            // The protected extent is the claim plus its border on both sides, so the full width
            // is OuterHalfSize × 2.
            Info(TerritoryText.L("$territory_info_protected"), Meters(land.OuterHalfSize * 2f) + " × " + Meters(land.OuterHalfSize * 2f));
            Info(TerritoryText.L("$territory_info_ground"), land.On("ForceGroundHeight") ? Meters(land.Number("GroundHeight")) : TerritoryText.L("$territory_info_ground_natural"));
            if (land.On("ForceBiome")) Info(TerritoryText.L("$territory_terrain_biome"), BiomeName(land.Biome));
            if (land.On("CustomPaint")) Info(TerritoryText.L("$territory_terrain_paint"), PaintName(land.Values["GroundPaint"]));
            // MaxMembers is stored as a number and truncated to an int for display.
            Info(TerritoryText.L("$territory_info_members"), land.Members.Count + " / " + (int)land.Number("MaxMembers"));
            if (CanEdit(land, "Name")) NameSection(land);
        }
        static void NameSection(Land land)
        {
            Spacer();
            Header(TerritoryText.L("$territory_name_header"));
            // A draft equal to the stored name is dropped, so it stops overriding the field, for
            // example after the same name was saved.
            if (_nameDraft == land.Name) _nameDraft = null;
            RectTransform row = Row(_content, 44f, 10f);
            // Opens with the draft if one exists, so typed text survives redraws caused by changes
            // to the land or to the online list.
            TMP_InputField input = Input(row, "NameInput", _nameDraft ?? land.Name, TerritoryText.L("$territory_name_placeholder"), Land.MaxName);
            Button save = Button(row, "SaveName", TerritoryText.L("$territory_save"), () => SaveName(input.text), 140f);
            // Save is enabled only for a valid name that, once trimmed, differs from the current
            // name.
            save.interactable = CanSave(land, input.text);
            // Each keystroke updates the draft and the Save button without triggering a rebuild,
            // so the input field keeps focus.
            input.onValueChanged.AddListener(text => { _nameDraft = text; save.interactable = CanSave(land, text); });
            input.onSubmit.AddListener(text => { if (CanSave(land, text)) SaveName(text); });
            Paragraph(TerritoryText.L("$territory_name_info"));
        }
        static void TerrainSection(Land land)
        {
            // Unlike CanEdit, this checks only for admin or owner and does not consult
            // Schema.OwnerFields.
            bool owner = TerritoryState.LocalAdmin || land.Owner.Length > 0 && land.Owner == Identity.Local;
            // The biome selector needs ForceBiome turned on and at least one owner-selectable
            // biome.
            bool biome = owner && land.On("ForceBiome") && Schema.OwnerBiomes.Length > 0;
            bool paint = owner && land.On("CustomPaint");
            if (!biome && !paint) return;
            // Drafts equal to the stored values are dropped, so Apply becomes disabled once the
            // land matches them.
            if (_biomeDraft == land.Biome) _biomeDraft = null;
            if (_paintDraft == land.Values["GroundPaint"]) _paintDraft = null;
            Heightmap.Biome biomeValue = _biomeDraft ?? land.Biome;
            string paintValue = _paintDraft ?? land.Values["GroundPaint"];

            Spacer();
            Header(TerritoryText.L("$territory_terrain_header"));
            // A selected biome that BiomeLockBypass reports as locked is shown in red, with a
            // smaller notice line above its name.
            bool locked = biome && BiomeLockBypass.Locked(biomeValue);
            string biomeText = locked
                ? "<color=#" + ColorUtility.ToHtmlStringRGB(TerritoryText.Red) + "><size=14>" +
                  TerritoryText.L("$territory_terrain_biome_locked") + "</size>\n" + BiomeName(biomeValue) + "</color>"
                : BiomeName(biomeValue);
            // The arrows step through Schema.OwnerBiomes. The rebuild runs on the next frame,
            // outside the click callback of the arrow button that it destroys.
            if (biome) Selector("Biome", TerritoryText.L("$territory_terrain_biome"), biomeText,
                step => { _biomeDraft = Step(Schema.OwnerBiomes, biomeValue, step); RefreshNextFrame(); });
            if (paint) Selector("Paint", TerritoryText.L("$territory_terrain_paint"), PaintName(paintValue),
                step => { _paintDraft = Step(Schema.GroundPaints, paintValue, step); RefreshNextFrame(); });
            RectTransform action = Row(_content, 44f, 10f);
            Rect("Fill", action).gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            // Sends both current values as "<biome enum name>:<paint>", even the one that was not
            // changed. Apply is enabled when either draft exists, unless the drafted biome is
            // locked.
            Button(action, "ApplyTerrain", TerritoryText.L("$territory_terrain_apply"),
                    () => TerritoryNet.Request(_id, "Terrain", biomeValue + ":" + paintValue), 160f).interactable =
                (_biomeDraft != null || _paintDraft != null) && !(_biomeDraft != null && locked);
            // The wording depends on LiveTerrainRefresh, and the cooldown argument is clamped so
            // it is never negative.
            Paragraph(TerritoryText.L(TerritoryPlugin.LiveTerrainRefresh.Value ? "$territory_terrain_info" : "$territory_terrain_info_reload", Plain(Mathf.Max(0f, TerritoryPlugin.OwnerTerrainCooldown.Value))));
        }
        /// <summary>
        /// Needs TerritoryPlugin.Instance as a MonoBehaviour to run the coroutine, which waits one
        /// frame and then forces a rebuild.
        /// </summary>
        static void RefreshNextFrame() => TerritoryPlugin.Instance.StartCoroutine(RefreshLater());
        static IEnumerator RefreshLater() { yield return null; Refresh(true); }
        /// <summary>
        /// A row with the title, a "&lt;" button, the value and a "&gt;" button. The buttons are
        /// named Previous/Next plus the name, so Reselect can focus them again after the rebuild.
        /// </summary>
        static void Selector(string name, string title, string value, Action<int> change)
        {
            RectTransform row = Row(_content, 44f, 10f);
            Label(row, title, 20f, TerritoryText.White, TextAlignmentOptions.MidlineLeft, 44f).GetComponent<LayoutElement>().flexibleWidth = 1f;
            Button(row, "Previous" + name, "<", () => change(-1), 48f, 24f);
            Label(row, value, 18f, TerritoryText.Gold, TextAlignmentOptions.Center, 44f, 200f);
            Button(row, "Next" + name, ">", () => change(1), 48f, 24f);
        }
        /// <summary>
        /// Moves through the values with wrap-around, and returns the first value when current is
        /// not among them. With three values: index 0, step -1 gives (0-1+3)%3 = 2; index 2, step
        /// +1 gives (2+1+3)%3 = 0.
        /// </summary>
        static T Step<T>(T[] values, T current, int step)
        {
            int index = Array.IndexOf(values, current);
            return values[(index < 0 ? 0 : index + step + values.Length) % values.Length];
        }
        /// <summary>
        /// The localisation key comes from the lowercased enum name, for example BlackForest
        /// becomes "$biome_blackforest".
        /// </summary>
        static string BiomeName(Heightmap.Biome biome) => TerritoryText.L("$biome_" + biome.ToString().ToLower());
        static string PaintName(string paint) => TerritoryText.L("$territory_paint_" + paint.ToLower());

        /// <summary>
        /// Validity is tested on the raw text, while the comparison with the stored name uses the
        /// trimmed text.
        /// </summary>
        static bool CanSave(Land land, string text) => Land.ValidName(text) && text.Trim() != land.Name;
        /// <summary>
        /// Trims, then validates again before sending, so submitting with Enter is checked the same
        /// way as clicking Save.
        /// </summary>
        static void SaveName(string text) { string name = text.Trim(); if (!Land.ValidName(name)) Notice("$territory_err_name"); else TerritoryNet.Request(_id, "Name", name); }
        /// <summary>
        /// Order of precedence: owner, then admin, then member, then visitor. An empty local id
        /// never counts as the owner.
        /// </summary>
        static string Role(Land land)
        {
            string local = Identity.Local;
            if (local.Length > 0 && land.Owner == local) return TerritoryText.Paint(TerritoryText.L("$territory_role_owner"), TerritoryText.Gold);
            if (TerritoryState.LocalAdmin) return TerritoryText.Paint(TerritoryText.L("$territory_role_admin"), TerritoryText.Gold);
            return land.Members.Contains(local) ? TerritoryText.Paint(TerritoryText.L("$territory_role_member"), TerritoryText.Green) : TerritoryText.L("$territory_role_visitor");
        }
        static void Members(Land land)
        {
            bool editable = CanEdit(land, "Members");
            int maximum = (int)land.Number("MaxMembers");
            // The list is full when the count reaches MaxMembers. For example, 5 of 5 disables
            // every add button and shows the full notice.
            bool full = land.Members.Count >= maximum;
            Header(TerritoryText.L("$territory_members_header", land.Members.Count.ToString(), maximum.ToString()));
            Paragraph(TerritoryText.L("$territory_members_info"));
            if (land.Members.Count == 0) Paragraph(TerritoryText.L("$territory_members_none"));
            // Sorted case-insensitively by display name. A member is shown online when their id is
            // a key in TerritoryState.Online.
            foreach (string member in land.Members.OrderBy(m => TerritoryState.DisplayName(land, m), StringComparer.OrdinalIgnoreCase))
            {
                RectTransform row = Row(_content, 40f, 10f);
                bool online = TerritoryState.Online.ContainsKey(member);
                Label(row, TerritoryState.DisplayName(land, member), 18f, TerritoryText.White, TextAlignmentOptions.MidlineLeft, 40f).GetComponent<LayoutElement>().flexibleWidth = 1f;
                Label(row, TerritoryText.L(online ? "$territory_online" : "$territory_offline"), 16f, online ? TerritoryText.Green : TerritoryText.Grey, TextAlignmentOptions.MidlineRight, 40f, 90f);
                if (editable) Button(row, "Remove:" + member, "-", () => TerritoryNet.Request(_id, "Members", "remove:" + member), 48f, 24f);
            }
            if (!editable)
            {
                Spacer();
                Paragraph(TerritoryText.L("$territory_members_readonly"));
                return;
            }
            Spacer();
            Header(TerritoryText.L("$territory_online_header"));
            if (full) Paragraph(TerritoryText.L("$territory_members_full"));
            // Candidates are online players who are neither the owner nor already members, sorted
            // by cleaned name.
            List<KeyValuePair<string, string>> guests = TerritoryState.Online.Where(p => p.Key != land.Owner && !land.Members.Contains(p.Key)).OrderBy(p => Land.CleanName(p.Value), StringComparer.OrdinalIgnoreCase).ToList();
            if (guests.Count == 0) Paragraph(TerritoryText.L("$territory_online_none"));
            foreach (KeyValuePair<string, string> guest in guests)
            {
                RectTransform row = Row(_content, 40f, 10f);
                Label(row, Land.CleanName(guest.Value), 18f, TerritoryText.White, TextAlignmentOptions.MidlineLeft, 40f).GetComponent<LayoutElement>().flexibleWidth = 1f;
                string id = guest.Key;
                Button(row, "Add:" + id, "+", () => TerritoryNet.Request(_id, "Members", "add:" + id), 48f, 24f).interactable = !full;
            }
        }

        static void Settings(Land land)
        {
            Header(TerritoryText.L("$territory_access_header"));
            Option(land, "PushAway", "$territory_opt_push", "$territory_opt_push_info");
            if (!CanEdit(land, "PushAway"))
            {
                Spacer();
                Paragraph(TerritoryText.L("$territory_access_admin"));
            }
            TerrainSection(land);
        }

        /// <summary>
        /// Admins can clear the owner or make any online player other than the current owner the
        /// new owner. Players who are already members get a member tag.
        /// </summary>
        static void AdminTab(Land land)
        {
            Header(TerritoryText.L("$territory_admin_owner_header"));
            Paragraph(TerritoryText.L("$territory_admin_owner_info"));
            if (land.Owner.Length == 0) Paragraph(TerritoryText.L("$territory_admin_owner_none"));
            else
            {
                RectTransform current = Row(_content, 40f, 10f);
                bool online = TerritoryState.Online.ContainsKey(land.Owner);
                Label(current, TerritoryState.DisplayName(land, land.Owner), 18f, TerritoryText.Gold, TextAlignmentOptions.MidlineLeft, 40f).GetComponent<LayoutElement>().flexibleWidth = 1f;
                Label(current, TerritoryText.L(online ? "$territory_online" : "$territory_offline"), 16f, online ? TerritoryText.Green : TerritoryText.Grey, TextAlignmentOptions.MidlineRight, 40f, 90f);
                Button(current, "ClearOwner", "-", () => TerritoryNet.Request(_id, "OwnerID", "clear"), 48f, 24f);
            }
            Spacer();
            Header(TerritoryText.L("$territory_online_header"));
            List<KeyValuePair<string, string>> guests = TerritoryState.Online.Where(p => p.Key != land.Owner).OrderBy(p => Land.CleanName(p.Value), StringComparer.OrdinalIgnoreCase).ToList();
            if (guests.Count == 0) Paragraph(TerritoryText.L("$territory_online_none"));
            foreach (KeyValuePair<string, string> guest in guests)
            {
                RectTransform row = Row(_content, 40f, 10f);
                Label(row, Land.CleanName(guest.Value), 18f, TerritoryText.White, TextAlignmentOptions.MidlineLeft, 40f).GetComponent<LayoutElement>().flexibleWidth = 1f;
                if (land.Members.Contains(guest.Key)) Label(row, TerritoryText.L("$territory_role_member"), 16f, TerritoryText.Green, TextAlignmentOptions.MidlineRight, 40f, 90f);
                string id = guest.Key;
                Button(row, "SetOwner:" + id, "+", () => TerritoryNet.Request(_id, "OwnerID", "set:" + id), 48f, 24f);
            }
        }

        /// <summary>
        /// The toggle sends "true" or "false", the opposite of the value read when the row was
        /// built. The label is green when on and grey when off. The button is disabled when the key
        /// is not editable.
        /// </summary>
        static void Option(Land land, string key, string title, string info)
        {
            bool enabled = land.On(key), editable = CanEdit(land, key);
            RectTransform row = Row(_content, 44f, 10f);
            Label(row, TerritoryText.L(title), 20f, TerritoryText.White, TextAlignmentOptions.MidlineLeft, 44f).GetComponent<LayoutElement>().flexibleWidth = 1f;
            Button toggle = Button(row, "Toggle:" + key, TerritoryText.L(enabled ? "$territory_on" : "$territory_off"), () => TerritoryNet.Request(_id, key, enabled ? "false" : "true"), 150f);
            toggle.interactable = editable;
            TMP_Text toggleText = toggle.GetComponentInChildren<TMP_Text>(true);
            if (toggleText != null) toggleText.color = enabled ? TerritoryText.Green : TerritoryText.Grey;
            Paragraph(TerritoryText.L(info));
        }


        /// <summary>
        /// Uses the invariant culture with at most two decimals: 20 gives "20 m", 12.5 gives "12.5
        /// m", and 3.14159 gives "3.14".
        /// </summary>
        static string Meters(float value) => Plain(value) + " m";
        static string Plain(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);
        /// <summary>
        /// First measures with the scrollbar removed and the viewport at full width. If the content
        /// is more than one pixel taller than the viewport, it shows the bar and narrows the
        /// viewport by ScrollbarSpace. It then rebuilds the content again, because the narrower
        /// width can rewrap paragraphs and change the height.
        /// </summary>
        static void FitScroll()
        {
            if (_panel == null || _content == null || _viewport == null || _scrollbar == null || _scroll == null) return;
            _scroll.verticalScrollbar = null;
            _scrollbar.gameObject.SetActive(false);
            _viewport.offsetMax = Vector2.zero;
            LayoutRebuilder.ForceRebuildLayoutImmediate(_panel);
            LayoutRebuilder.ForceRebuildLayoutImmediate(_content);
            bool overflow = _content.rect.height > _viewport.rect.height + 1f;
            _scrollbar.gameObject.SetActive(overflow);
            _scroll.verticalScrollbar = overflow ? _scrollbar : null;
            _viewport.offsetMax = new Vector2(overflow ? -ScrollbarSpace : 0f, 0f);
            LayoutRebuilder.ForceRebuildLayoutImmediate(_content);
        }
        /// <summary>
        /// Parents with worldPositionStays false, so the new rect keeps its local values and is not
        /// offset by the parent's transform.
        /// </summary>
        static RectTransform Rect(string name, Transform parent) { GameObject g = new(name, typeof(RectTransform)); g.transform.SetParent(parent, false); return (RectTransform)g.transform; }
        static void Stretch(RectTransform rect, Vector2 min, Vector2 max) { rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.offsetMin = min; rect.offsetMax = max; }
        static void Image(RectTransform rect, string child, string name, Color fallback)
        {
            // An empty child name skips the copy from the inventory GUI and goes straight to the
            // sprite cache.
            Image source = child.Length > 0 ? InventoryGui.instance?.m_player?.Find(child)?.GetComponent<Image>() : null;
            Image image = rect.gameObject.AddComponent<Image>();
            if (source != null && source.sprite != null)
            {
                image.sprite = source.sprite;
                image.type = source.type;
                image.color = source.color;
                image.material = source.material;
                image.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
            }
            else if (Sprites.TryGetValue(name, out Sprite sprite) && sprite != null)
            {
                image.sprite = sprite;
                // Sprites without borders draw as Simple; sprites with borders use nine-slice.
                image.type = sprite.border == Vector4.zero ? UnityEngine.UI.Image.Type.Simple : UnityEngine.UI.Image.Type.Sliced;
                image.color = Color.white;
            }
            else image.color = fallback;
        }
        /// <summary>
        /// Built inactive and activated only once set up. A stretched label fills its parent and
        /// gets no LayoutElement. A positive width fixes both its minimum and preferred width.
        /// </summary>
        static TMP_Text Label(Transform parent, string text, float size, Color color, TextAlignmentOptions align = TextAlignmentOptions.MidlineLeft, float height = 30f, float width = -1f, bool stretch = false)
        {
            RectTransform rect = Rect("Label", parent);
            rect.gameObject.SetActive(false);
            if (stretch) Stretch(rect, Vector2.zero, Vector2.zero);
            TextMeshProUGUI label = rect.gameObject.AddComponent<TextMeshProUGUI>();
            label.font = _font;
            label.text = text;
            label.richText = true;
            label.fontSize = size;
            label.color = color;
            label.alignment = align;
            label.raycastTarget = false;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Ellipsis;
            if (!stretch)
            {
                LayoutElement layout = rect.gameObject.AddComponent<LayoutElement>();
                layout.minWidth = 0f;
                layout.preferredHeight = height;
                if (width > 0f) { layout.preferredWidth = width; layout.minWidth = width; }
            }
            rect.gameObject.SetActive(true);
            return label;
        }
        static void Header(string text) => Label(_content, text, 22f, TerritoryText.Gold, TextAlignmentOptions.MidlineLeft, 32f);
        /// <summary>
        /// Wraps and lets the text spill out of its box. A preferredHeight of -1 lets the text's
        /// own preferred height size the row.
        /// </summary>
        static void Paragraph(string text) { TMP_Text label = Label(_content, text, 16f, TerritoryText.Grey, TextAlignmentOptions.TopLeft); label.textWrappingMode = TextWrappingModes.Normal; label.overflowMode = TextOverflowModes.Overflow; label.GetComponent<LayoutElement>().preferredHeight = -1f; }
        static void Spacer() => Rect("Space", _content).gameObject.AddComponent<LayoutElement>().preferredHeight = 8f;
        /// <summary>
        /// A key-value row: the grey label sits in a fixed 210-pixel column, and the value takes
        /// the remaining width.
        /// </summary>
        static void Info(string label, string value) { RectTransform row = Row(_content, 30f, 10f); Label(row, label, 17f, TerritoryText.Grey, TextAlignmentOptions.MidlineLeft, 30f, 210f); Label(row, value, 18f, TerritoryText.White, TextAlignmentOptions.MidlineLeft, 30f).GetComponent<LayoutElement>().flexibleWidth = 1f; }
        /// <summary>
        /// Children are sized by the layout group but never stretched, so each one's LayoutElement
        /// decides its width.
        /// </summary>
        static RectTransform Row(Transform parent, float height, float spacing = 10f)
        {
            RectTransform rect = Rect("Row", parent);
            HorizontalLayoutGroup layout = rect.gameObject.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = spacing;
            layout.childAlignment = TextAnchor.MiddleLeft;
            layout.childControlHeight = layout.childControlWidth = true;
            layout.childForceExpandWidth = layout.childForceExpandHeight = false;
            rect.gameObject.AddComponent<LayoutElement>().preferredHeight = height;
            return rect;
        }
        static Button Button(Transform parent, string name, string text, UnityAction action, float width, float fontSize = 18f)
        {
            // Clones the inventory's take-all button so the menu matches the game's style. If it
            // is missing, a plain button is built from an image and a label.
            Button source = InventoryGui.instance?.m_takeAllButton;
            GameObject gameObject;
            if (source != null)
            {
                gameObject = UnityEngine.Object.Instantiate(source.gameObject, parent, false);
                // Every UIGamePad component is disabled at once and then destroyed, because
                // Destroy only takes effect at the end of the frame.
                foreach (UIGamePad gamePad in gameObject.GetComponentsInChildren<UIGamePad>(true)) { gamePad.enabled = false; UnityEngine.Object.Destroy(gamePad); }
                // Rich text is turned off, so tags in names are shown literally.
                foreach (TMP_Text label in gameObject.GetComponentsInChildren<TMP_Text>(true)) { label.text = text; label.richText = false; label.fontSize = fontSize; label.textWrappingMode = TextWrappingModes.NoWrap; }
            }
            else
            {
                RectTransform rect = Rect("Button", parent);
                gameObject = rect.gameObject;
                gameObject.SetActive(false);
                Image(rect, "", "button", new Color(0.30f, 0.20f, 0.10f));
                gameObject.AddComponent<Button>();
                Label(rect, text, fontSize, TerritoryText.White, TextAlignmentOptions.Center, 30f, stretch: true).richText = false;
            }
            gameObject.name = name;
            ContentSizeFitter fitter = gameObject.GetComponent<ContentSizeFitter>();
            // A copied ContentSizeFitter would override the width set below, so it is disabled now
            // and destroyed later.
            if (fitter != null) { fitter.enabled = false; UnityEngine.Object.Destroy(fitter); }
            gameObject.AddComponent<TerritoryMenuCancel>();
            LayoutElement layout = gameObject.GetComponent<LayoutElement>() ?? gameObject.AddComponent<LayoutElement>();
            layout.minWidth = width;
            layout.preferredWidth = width;
            layout.flexibleWidth = 0f;
            layout.preferredHeight = 40f;
            layout.flexibleHeight = 0f;
            Button button = gameObject.GetComponent<Button>();
            // A new click event drops any listeners carried over by the clone, so only this action
            // fires.
            button.onClick = new UnityEngine.UI.Button.ButtonClickedEvent();
            button.onClick.AddListener(action);
            button.interactable = true;
            gameObject.SetActive(true);
            return button;
        }
        /// <summary>
        /// Builds an input field from plain components: a sunken background, a masked text area and
        /// an italic placeholder. Text longer than the limit is cut off as it is typed.
        /// </summary>
        static TMP_InputField Input(Transform parent, string name, string value, string placeholder, int limit)
        {
            RectTransform rect = Rect(name, parent);
            rect.gameObject.SetActive(false);
            Image(rect, "sunken", "panel_interior_bkg_128", new Color(0.08f, 0.06f, 0.04f, 0.95f));
            LayoutElement layout = rect.gameObject.AddComponent<LayoutElement>();
            layout.flexibleWidth = 1f;
            layout.minWidth = 100f;
            layout.preferredHeight = 40f;
            RectTransform area = Rect("Text Area", rect);
            Stretch(area, new Vector2(10f, 4f), new Vector2(-10f, -4f));
            area.gameObject.AddComponent<RectMask2D>();
            TMP_Text textLabel = Label(area, "", 18f, TerritoryText.White, TextAlignmentOptions.MidlineLeft, 30f, stretch: true);
            textLabel.richText = false;
            TMP_Text placeholderLabel = Label(area, placeholder, 16f, TerritoryText.Grey, TextAlignmentOptions.MidlineLeft, 30f, stretch: true);
            placeholderLabel.fontStyle = FontStyles.Italic;
            TMP_InputField field = rect.gameObject.AddComponent<TMP_InputField>();
            field.textViewport = area;
            field.textComponent = textLabel;
            field.placeholder = placeholderLabel;
            field.characterLimit = limit;
            field.lineType = TMP_InputField.LineType.SingleLine;
            field.richText = false;
            // The value is set after the text component and viewport are assigned, so it shows as
            // soon as the field is active.
            field.text = value;
            rect.gameObject.AddComponent<TerritoryMenuCancel>();
            rect.gameObject.SetActive(true);
            return field;
        }
        /// <summary>
        /// A 12-pixel strip on the right edge, styled from the inventory's recipe list scrollbar
        /// when it exists. BottomToTop makes 1 the top, matching the ScrollRect. Navigation is
        /// None, so gamepad focus skips the bar.
        /// </summary>
        static Scrollbar Scrollbar(RectTransform parent)
        {
            Scrollbar source = InventoryGui.instance?.m_recipeListScroll;
            RectTransform rect = Rect("Scrollbar", parent);
            rect.anchorMin = new Vector2(1f, 0f);
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(1f, 0.5f);
            rect.sizeDelta = new Vector2(12f, 0f);
            Image back = rect.gameObject.AddComponent<Image>();
            CopyLook(back, source?.GetComponent<Image>(), new Color(0f, 0f, 0f, 0.40f));
            RectTransform area = Rect("Sliding Area", rect);
            Stretch(area, Vector2.one, -Vector2.one);
            RectTransform handle = Rect("Handle", area);
            Stretch(handle, Vector2.zero, Vector2.zero);
            Image handleImage = handle.gameObject.AddComponent<Image>();
            CopyLook(handleImage, source?.handleRect?.GetComponent<Image>(), new Color(0.65f, 0.55f, 0.40f));
            Scrollbar scrollbar = rect.gameObject.AddComponent<Scrollbar>();
            scrollbar.handleRect = handle;
            scrollbar.targetGraphic = handleImage;
            if (source != null)
            {
                scrollbar.transition = source.transition;
                scrollbar.colors = source.colors;
                scrollbar.spriteState = source.spriteState;
            }
            scrollbar.direction = UnityEngine.UI.Scrollbar.Direction.BottomToTop;
            scrollbar.navigation = new Navigation { mode = Navigation.Mode.None };
            scrollbar.value = 1f;
            return scrollbar;
        }
        /// <summary>
        /// Copies sprite, type, colour and pixel density but not the material. Without a source
        /// sprite it uses the flat fallback colour.
        /// </summary>
        static void CopyLook(Image target, Image source, Color fallback)
        {
            if (source == null || source.sprite == null) { target.color = fallback; return; }
            target.sprite = source.sprite;
            target.type = source.type;
            target.color = source.color;
            target.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
        }
    }
}
