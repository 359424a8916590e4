/*
 * Replaces the middle of the Eclipse run screen with a two-column overview and puts the original
 * layout back when disposed. The constructor runs Build, which checks that the expected native
 * objects exist and reads each Eclipse medal's sprites through reflection. Build then saves the
 * state of every native object it will change, moves the survivor grid and ready button into new
 * containers, and hides the old panels. Tick must be called repeatedly: at most every quarter
 * second it resizes the grid and badge row, swaps badge sprites for the chosen survivor and keeps
 * the focused portrait scrolled into view. Dispose undoes Build in reverse.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DalsaNia;

internal sealed class EclipseOverviewView : System.IDisposable
{
    /// <summary>
    /// Owning screen whose native children are rearranged; every lookup in Build starts from it.
    /// </summary>
    readonly EclipseRunScreenController screen;
    GameObject body;
    /// <summary>
    /// Native panels hidden by Build; the matching flags below hold their prior activeSelf so
    /// Dispose can restore them as they were.
    /// </summary>
    GameObject oldRight, oldGeneric, oldLegend;
    bool rightActive, genericActive, legendActive, disposed;
    /// <summary>
    /// Layout snapshots of the survivor grid and the ready button, both of which Build moves to new
    /// parents.
    /// </summary>
    RectState gridState, startState;
    GridLayoutGroup grid;
    /// <summary>
    /// Grid settings captured before Build overwrites them, written back in Dispose.
    /// </summary>
    Vector2 oldCellSize, oldSpacing;
    GridLayoutGroup.Constraint oldConstraint;
    int oldColumns;
    /// <summary>
    /// Fitter added to the grid by Build; it is destroyed on dispose rather than left on a native
    /// object.
    /// </summary>
    ContentSizeFitter ownedFitter;
    RectTransform viewport, rosterArea, badgePanel, badgeRow;
    ScrollRect rosterScroll;
    TMP_Text badgeTitle;
    GameObject lastFocused;
    /// <summary>
    /// One image per Eclipse level, where index 0 holds level 1 and index 7 holds level 8.
    /// </summary>
    readonly Image[] selectedBadges = new Image[8];
    TMP_Text description;
    /// <summary>
    /// Last text written to the description, so the same string is not assigned again on each
    /// refresh.
    /// </summary>
    string lastDescription = "";
    /// <summary>
    /// Behaviours disabled on the grid, each paired with its earlier enabled flag.
    /// </summary>
    readonly List<(Behaviour behaviour, bool enabled)> disabled = [];
    /// <summary>
    /// Keyed by Eclipse level; Tick reads keys 1 through 8.
    /// </summary>
    readonly Dictionary<int, (Sprite incomplete, Sprite complete, Sprite unearned)> sprites = [];
    /// <summary>
    /// Unscaled time before which Tick does nothing, so the refresh ignores game pause and time
    /// scale.
    /// </summary>
    float nextRefresh;

    internal EclipseOverviewView(EclipseRunScreenController screen)
    {
        this.screen = screen;
        // If Build throws partway, Dispose reverts whatever was already changed, and then the
        // exception is rethrown.
        try { Build(); }
        catch { Dispose(); throw; }
    }

    /// <summary>
    /// Reads a medal display field, public or not. A missing field throws, which makes Build fail
    /// and the constructor dispose.
    /// </summary>
    static FieldInfo MedalField(string name) =>
        typeof(EclipseDifficultyMedalDisplay).GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) ??
        throw new System.MissingFieldException("Eclipse medal " + name);

    void Build()
    {
        var header = screen.eclipseDifficultyName.GetComponent<TMP_Text>();
        var mainPanel = screen.transform.Find("Main Panel") ??
                        throw new System.InvalidOperationException("Eclipse main panel is missing.");
        oldRight = mainPanel.Find("RightPanel")?.gameObject;
        oldGeneric = mainPanel.Find("GenericMenuButtonPanel")?.gameObject;
        oldLegend = mainPanel.Find("SubmenuLegend")?.gameObject;
        var bar = screen.GetComponentsInChildren<CharacterSelectBarController>(true).FirstOrDefault();
        var readyButton = screen.GetComponentsInChildren<HGButton>(true).FirstOrDefault(button => button.name == "ReadyButton");
        // Unity's overloaded truth test also treats destroyed objects as missing. The legend is
        // optional, but the other parts are required.
        if (!header || !oldRight || !oldGeneric || !bar || !readyButton)
            throw new System.InvalidOperationException("Unsupported Eclipse overview layout.");

        rightActive = oldRight.activeSelf;
        genericActive = oldGeneric.activeSelf;
        legendActive = oldLegend && oldLegend.activeSelf;
        var levelField = MedalField("eclipseLevel");
        var incompleteField = MedalField("incompleteSprite");
        var completeField = MedalField("completeSprite");
        var unearnedField = MedalField("unearnedSprite");
        foreach (var medal in screen.GetComponentsInChildren<EclipseDifficultyMedalDisplay>(true))
        {
            var level = (int)levelField.GetValue(medal);
            var incomplete = incompleteField.GetValue(medal) as Sprite;
            var complete = completeField.GetValue(medal) as Sprite;
            var unearned = unearnedField.GetValue(medal) as Sprite;
            // A medal is kept only when its level is selectable and all three sprites are present.
            // Later medals with the same level replace earlier ones.
            if (EclipseAccessRules.IsSelectableLevel(level) && incomplete && complete && unearned)
                sprites[level] = (incomplete, complete, unearned);
        }
        // Tick indexes all eight levels, so the build stops here unless exactly eight distinct
        // entries were found.
        if (sprites.Count != 8)
            throw new System.InvalidOperationException("Eight native Eclipse badge sprites are required.");

        grid = bar.GetComponent<GridLayoutGroup>();
        if (!grid) throw new System.InvalidOperationException("Survivor grid is missing.");
        // The snapshots are taken before any reparenting, so Restore returns to the original
        // parent, sibling slot and geometry.
        gridState = new(grid.transform as RectTransform);
        startState = new(readyButton.transform as RectTransform);
        oldCellSize = grid.cellSize;
        oldSpacing = grid.spacing;
        oldConstraint = grid.constraint;
        oldColumns = grid.constraintCount;

        body = RectObject("DalsaNia Eclipse overview", mainPanel);
        // The body fills the full width and the band from 10.5% to 90% of the panel height,
        // leaving the bottom strip for the ready button.
        Stretch(body.transform as RectTransform, new Vector2(0, .105f), new Vector2(1, .9f));

        var left = RectObject("Survivors and earned badges", body.transform);
        Stretch(left.transform as RectTransform, Vector2.zero, new Vector2(.48f, 1));
        var title = Text("Survivors", left.transform, header, 24);
        Stretch(title.rectTransform, new Vector2(0, .94f), Vector2.one);
        var rosterViewport = ScrollViewport(left.transform, new Vector2(0, 0), new Vector2(1, .92f), out var rosterScroll);
        this.rosterScroll = rosterScroll;
        // The roster scroll area is re-anchored to the top of the left column after ScrollViewport
        // stretched it. It sits HeaderHeight below the top, and Tick sets its height.
        rosterArea = rosterScroll.transform as RectTransform;
        rosterArea.anchorMin = new Vector2(0, 1);
        rosterArea.anchorMax = Vector2.one;
        rosterArea.pivot = new Vector2(.5f, 1);
        rosterArea.anchoredPosition = new Vector2(0, -(float)EclipseOverviewLayout.HeaderHeight);
        AddRosterScrollbar(rosterScroll);
        BuildSharedBadges(left.transform, header);
        // The grid becomes the scroll content, so its height, driven by the fitter added below,
        // decides how far the roster can scroll.
        grid.transform.SetParent(rosterViewport, false);
        TopContent(grid.transform as RectTransform);
        rosterScroll.content = grid.transform as RectTransform;
        viewport = rosterViewport;
        foreach (var behaviour in grid.GetComponents<Behaviour>())
        {
            var type = behaviour.GetType().Name;
            if (type == "AdjustGridLayoutCellSize" || behaviour is LayoutElement)
            {
                // The prior enabled state is recorded first so Dispose can return each behaviour
                // exactly as it was.
                disabled.Add((behaviour, behaviour.enabled));
                behaviour.enabled = false;
            }
        }
        grid.spacing = new Vector2(8, 8);
        grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
        // The column count is kept at one or more, even if the saved count was zero.
        grid.constraintCount = System.Math.Max(1, oldColumns);
        ownedFitter = grid.gameObject.AddComponent<ContentSizeFitter>();
        ownedFitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
        // The width stays as the anchors set it, and the height grows to the grid's preferred
        // height so every row is scrollable.
        ownedFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        var right = RectObject("Eclipse rules", body.transform);
        Stretch(right.transform as RectTransform, new Vector2(.52f, 0), Vector2.one);
        var rulesViewport = ScrollViewport(right.transform, Vector2.zero, Vector2.one, out var scroll);
        var content = RectObject("Gamemode and all eight penalties", rulesViewport);
        TopContent(content.transform as RectTransform);
        var vertical = content.AddComponent<VerticalLayoutGroup>();
        vertical.spacing = 16;
        vertical.childControlWidth = true;
        vertical.childControlHeight = true;
        vertical.childForceExpandHeight = false;
        vertical.childForceExpandWidth = true;
        var fit = content.AddComponent<ContentSizeFitter>();
        fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        Text("Eclipse", content.transform, header, 28);
        description = Text("", content.transform, header, 21);
        scroll.content = content.transform as RectTransform;

        // The ready button moves under the main panel, at bottom centre, 12 pixels up, below the
        // body's lower edge.
        readyButton.transform.SetParent(mainPanel, false);
        var button = readyButton.transform as RectTransform;
        button.anchorMin = button.anchorMax = new Vector2(.5f, 0);
        button.pivot = new Vector2(.5f, 0);
        button.sizeDelta = new Vector2(320, 48);
        button.anchoredPosition = new Vector2(0, 12);
        oldRight.SetActive(false);
        oldGeneric.SetActive(false);
        if (oldLegend) oldLegend.SetActive(false);
        // Forcing a canvas update first gives the viewport real rect sizes before Tick measures
        // them.
        Canvas.ForceUpdateCanvases();
        Tick();
    }

    internal void Tick()
    {
        // Tick also runs safely after Dispose, or if the grid was destroyed.
        if (disposed || !grid || Time.unscaledTime < nextRefresh) return;
        nextRefresh = Time.unscaledTime + .25f;
        var locator = screen.GetComponent<MPEventSystemLocator>();
        // The user comes from this screen's event system when there is one, otherwise from the
        // first local user.
        var user = (locator && locator.eventSystem ? locator.eventSystem.localUser : null) ??
                   LocalUserManager.GetFirstLocalUser();
        var visible = grid.GetComponentsInChildren<SurvivorIconController>(true)
            .Count(icon => icon && icon.gameObject.activeSelf && icon.survivorDef);
        // When no icons are active yet, the count falls back to catalog survivors that are not
        // hidden and that this user is entitled to.
        if (visible == 0 && user != null)
            visible = SurvivorCatalog.orderedSurvivorDefs.Count(survivor => survivor && !survivor.hidden &&
                            survivor.CheckUserHasRequiredEntitlement(user));
        // Uses the left column height, the parent of the roster area, as the space available for
        // the roster and the badge panel.
        var layout = EclipseOverviewLayout.Calculate(viewport.rect.width, (rosterArea.parent as RectTransform).rect.height,
            visible, grid.constraintCount, grid.padding.horizontal, grid.padding.vertical);
        grid.cellSize = new Vector2((float)layout.CellSize, (float)layout.CellSize);
        rosterArea.sizeDelta = new Vector2(0, (float)layout.ViewportHeight);
        badgePanel.anchoredPosition = new Vector2(0, -(float)layout.BadgeTop);
        badgePanel.sizeDelta = new Vector2(0, (float)EclipseOverviewLayout.BadgePanelHeight);
        // Eight badges plus seven 12-pixel gaps give a width of 8×size+84. For example, with size
        // 40 the width is 404, and the last badge sits at 7×52=364 and ends at 404.
        badgeRow.sizeDelta = new Vector2((float)(8 * layout.BadgeSize + 84), (float)layout.BadgeSize);
        for (var i = 0; i < 8; i++)
        {
            var rect = selectedBadges[i].rectTransform;
            rect.sizeDelta = new Vector2((float)layout.BadgeSize, (float)layout.BadgeSize);
            rect.anchoredPosition = new Vector2((float)(i * (layout.BadgeSize + 12)), 0);
        }
        var survivor = user?.userProfile?.GetSurvivorPreference();
        var completed = user != null && survivor ? EclipseRun.GetLocalUserSurvivorCompletedEclipseLevel(user, survivor) : 0;
        var all = user != null ? EclipseBadgeIcons.AllSurvivorsCompleted(user) : 0;
        if (badgeTitle) badgeTitle.text = survivor ? Language.GetString(survivor.displayNameToken) + ": Eclipse badges" : "Select a survivor";
        for (var level = 1; level <= 8; level++)
        {
            var value = sprites[level];
            var tone = EclipseAccessRules.MedalTone(completed, all, level);
            // Gold shows the complete sprite, Silver shows the incomplete sprite, and every other
            // tone shows the unearned sprite.
            selectedBadges[level - 1].sprite = tone == EclipseMedalTone.Gold ? value.complete : tone == EclipseMedalTone.Silver ? value.incomplete : value.unearned;
        }
        KeepFocusedPortraitVisible(locator);
        var summary = Language.GetString("ECLIPSE_GAMEMODE_DESCRIPTION") + "\n\n" +
                      Language.GetString("ECLIPSE_8_DESCRIPTION") + "\n\n" +
                      EclipseDescriptionText.Highlight("Select any Eclipse level in the next screen's Difficulty section. A win awards at most your survivor's next unbeaten badge.");
        // The text is reassigned only when the localized summary changes.
        if (description && summary != lastDescription) { description.text = summary; lastDescription = summary; }
    }

    /// <summary>
    /// Builds a top-anchored panel with a title and eight bottom-anchored badge images. Tick later
    /// sets the panel's position, height, row width and badge sizes.
    /// </summary>
    void BuildSharedBadges(Transform left, TMP_Text font)
    {
        var panel = RectObject("Selected survivor Eclipse badges", left);
        badgePanel = panel.transform as RectTransform;
        badgePanel.anchorMin = new Vector2(0, 1);
        badgePanel.anchorMax = Vector2.one;
        badgePanel.pivot = new Vector2(.5f, 1);
        var background = panel.AddComponent<Image>();
        background.color = new Color(.025f, .035f, .055f, .86f);
        background.raycastTarget = false;
        badgeTitle = Text("Select a survivor", panel.transform, font, 22);
        var title = badgeTitle.rectTransform;
        title.anchorMin = new Vector2(0, 1);
        title.anchorMax = Vector2.one;
        title.pivot = new Vector2(.5f, 1);
        title.sizeDelta = new Vector2(-24, 28);
        title.anchoredPosition = new Vector2(0, -8);
        var row = RectObject("Shared Eclipse badge row", panel.transform);
        badgeRow = row.transform as RectTransform;
        badgeRow.anchorMin = badgeRow.anchorMax = new Vector2(.5f, 0);
        badgeRow.pivot = new Vector2(.5f, 0);
        badgeRow.anchoredPosition = new Vector2(0, 10);
        // Each badge is anchored at the row's bottom-left corner, so Tick can place it by x offset
        // alone.
        for (var i = 0; i < 8; i++)
        {
            var icon = RectObject("Eclipse " + (i + 1), row.transform);
            var rect = icon.transform as RectTransform;
            rect.anchorMin = rect.anchorMax = Vector2.zero;
            rect.pivot = Vector2.zero;
            selectedBadges[i] = icon.AddComponent<Image>();
            selectedBadges[i].preserveAspect = true;
            selectedBadges[i].raycastTarget = false;
        }
    }

    /// <summary>
    /// The bar is anchored to the right edge with x offsets from 4 to 14, so it is a 10-pixel strip
    /// just outside the scroll area. It scrolls bottom to top, like the ScrollRect's vertical
    /// value, and hides when the content fits.
    /// </summary>
    static void AddRosterScrollbar(ScrollRect scroll)
    {
        var obj = RectObject("Roster scrollbar", scroll.transform);
        var rect = obj.transform as RectTransform;
        rect.anchorMin = new Vector2(1, 0);
        rect.anchorMax = Vector2.one;
        rect.offsetMin = new Vector2(4, 0);
        rect.offsetMax = new Vector2(14, 0);
        var background = obj.AddComponent<Image>();
        background.color = new Color(.07f, .09f, .12f, .9f);
        var handleObject = RectObject("Handle", obj.transform);
        var handle = handleObject.transform as RectTransform;
        Stretch(handle, Vector2.zero, Vector2.one);
        var image = handleObject.AddComponent<Image>();
        image.color = new Color(.6f, .7f, .75f, 1);
        var scrollbar = obj.AddComponent<Scrollbar>();
        scrollbar.handleRect = handle;
        scrollbar.targetGraphic = image;
        scrollbar.direction = Scrollbar.Direction.BottomToTop;
        scroll.verticalScrollbar = scrollbar;
        scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
    }

    /// <summary>
    /// Acts only when the selection changes, so the user can still scroll freely while focus stays
    /// on one portrait.
    /// </summary>
    void KeepFocusedPortraitVisible(MPEventSystemLocator locator)
    {
        var focused = locator && locator.eventSystem ? locator.eventSystem.currentSelectedGameObject : null;
        if (focused == lastFocused) return;
        lastFocused = focused;
        // Only focused survivor icons inside the grid are handled.
        if (focused == null || !focused.transform.IsChildOf(grid.transform) || !focused.GetComponent<SurvivorIconController>()) return;
        var corners = new Vector3[4];
        (focused.transform as RectTransform).GetWorldCorners(corners);
        var top = float.NegativeInfinity;
        var bottom = float.PositiveInfinity;
        foreach (var corner in corners)
        {
            // Each corner is converted into the viewport's local space, so its y value can be
            // compared with the viewport rect.
            var y = viewport.InverseTransformPoint(corner).y;
            top = System.Math.Max(top, y);
            bottom = System.Math.Min(bottom, y);
        }
        var rect = viewport.rect;
        var shift = 0f;
        // The shift needed to bring the portrait back inside the viewport. For example, with yMax
        // 200 and top 230 the shift is −30, which moves the content down 30 so the top meets 200.
        if (top > rect.yMax) shift = rect.yMax - top;
        else if (bottom < rect.yMin) shift = rect.yMin - bottom;
        if (System.Math.Abs(shift) < .1f) return;
        var content = grid.transform as RectTransform;
        // Stops any inertia so the ScrollRect does not carry on moving past the direct position
        // change.
        rosterScroll.StopMovement();
        content.anchoredPosition += new Vector2(0, shift);
    }

    static GameObject RectObject(string name, Transform parent)
    {
        // The new object takes its parent's layer, and SetParent with false keeps its default
        // local values.
        var gameObject = new GameObject(name, typeof(RectTransform)) { layer = parent.gameObject.layer };
        gameObject.transform.SetParent(parent, false);
        return gameObject;
    }

    /// <summary>
    /// The anchors are fractions of the parent, and zero offsets make the rect fill exactly that
    /// region.
    /// </summary>
    static void Stretch(RectTransform rect, Vector2 min, Vector2 max)
    { rect.anchorMin = min; rect.anchorMax = max; rect.offsetMin = rect.offsetMax = Vector2.zero; }

    /// <summary>
    /// A full-width, zero-height rect pinned to the top edge, so content grows downward and a
    /// fitter or layout can set its height.
    /// </summary>
    static void TopContent(RectTransform rect)
    {
        rect.anchorMin = new Vector2(0, 1);
        rect.anchorMax = Vector2.one;
        rect.pivot = new Vector2(.5f, 1);
        rect.sizeDelta = Vector2.zero;
        rect.anchoredPosition = Vector2.zero;
    }

    /// <summary>
    /// Returns the masked viewport rather than the scroll area. The viewport's image catches
    /// raycasts over empty space so dragging and the wheel reach the ScrollRect, and RectMask2D
    /// clips the content to the viewport.
    /// </summary>
    static RectTransform ScrollViewport(Transform parent, Vector2 min, Vector2 max, out ScrollRect scroll)
    {
        var area = RectObject("Scroll area", parent);
        Stretch(area.transform as RectTransform, min, max);
        scroll = area.AddComponent<ScrollRect>();
        scroll.horizontal = false;
        scroll.vertical = true;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.scrollSensitivity = 35;
        var mask = RectObject("Viewport", area.transform);
        Stretch(mask.transform as RectTransform, Vector2.zero, Vector2.one);
        var image = mask.AddComponent<Image>();
        image.color = new Color(.025f, .035f, .055f, .86f);
        image.raycastTarget = true;
        mask.AddComponent<RectMask2D>();
        scroll.viewport = mask.transform as RectTransform;
        return scroll.viewport;
    }

    /// <summary>
    /// Copies the font and material from the screen header so new labels match the native style.
    /// </summary>
    static TMP_Text Text(string text, Transform parent, TMP_Text font, float size)
    {
        var component = RectObject("Text", parent).AddComponent<TextMeshProUGUI>();
        component.font = font.font;
        component.fontSharedMaterial = font.fontSharedMaterial;
        component.fontSize = size;
        component.color = Color.white;
        component.richText = true;
        component.text = text;
        component.raycastTarget = false;
        component.alignment = TextAlignmentOptions.TopLeft;
        component.enableWordWrapping = true;
        return component;
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        // Object.Destroy takes effect later in the frame, so the fitter is disabled first to stop
        // it resizing the grid while the grid's values are restored.
        if (ownedFitter) { ownedFitter.enabled = false; Object.Destroy(ownedFitter); }
        // Restoring the grid moves it back to its native parent before the body is destroyed
        // below, so the grid is not destroyed along with the body.
        if (grid && gridState != null) { grid.cellSize = oldCellSize; grid.spacing = oldSpacing; grid.constraint = oldConstraint; grid.constraintCount = oldColumns; gridState.Restore(); }
        foreach (var (behaviour, enabled) in disabled) if (behaviour) behaviour.enabled = enabled;
        // Null while Build had not yet taken the snapshot, which happens when the constructor
        // disposes after an early failure.
        startState?.Restore();
        if (oldRight) oldRight.SetActive(rightActive);
        if (oldGeneric) oldGeneric.SetActive(genericActive);
        if (oldLegend) oldLegend.SetActive(legendActive);
        // Hidden at once, because destruction happens later.
        if (body) { body.SetActive(false); Object.Destroy(body); }
    }

    /// <summary>
    /// A snapshot of one RectTransform's parent, sibling index and geometry. Restore reparents it
    /// first, then reapplies the saved values, and does nothing if the object was destroyed.
    /// </summary>
    sealed class RectState
    {
        readonly RectTransform rect; readonly Transform parent; readonly int sibling;
        readonly Vector2 min, max, pivot, position, size; readonly Vector3 scale;
        internal RectState(RectTransform rect) { this.rect = rect; parent = rect.parent; sibling = rect.GetSiblingIndex(); min = rect.anchorMin; max = rect.anchorMax; pivot = rect.pivot; position = rect.anchoredPosition; size = rect.sizeDelta; scale = rect.localScale; }
        internal void Restore() { if (!rect) return; rect.SetParent(parent, false); rect.SetSiblingIndex(sibling); rect.anchorMin = min; rect.anchorMax = max; rect.pivot = pivot; rect.anchoredPosition = position; rect.sizeDelta = size; rect.localScale = scale; }
    }
}
