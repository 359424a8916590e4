/*
 * Replaces one Eclipse difficulty choice's icon with the medal sprite that EclipseBadgeIcons
 * resolves for the local user who owns the controller. Configure applies it right away, and
 * LateUpdate re-applies it each frame only when the sprite changes. OnDestroy puts the choice's
 * own sprite back.
 */
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;

namespace DalsaNia;

internal sealed class EclipseDifficultyIcon : MonoBehaviour
{
    private RuleChoiceController controller;
    private RuleChoiceDef choice;
    private EclipseBadgeIcons icons;
    private int level;
    private Sprite applied;

    internal void Configure(
        RuleChoiceController controller, RuleChoiceDef choice, EclipseBadgeIcons icons)
    {
        this.controller = controller;
        this.choice = choice;
        this.icons = icons;
        // Maps Eclipse1 to 1 and Eclipse8 to 8.
        level = (int)choice.difficultyIndex - (int)DifficultyIndex.Eclipse1 + 1;
        Apply(force: true);
    }

    internal void Clear()
    {
        // With the controller gone, LateUpdate does nothing and OnDestroy restores nothing.
        controller = null;
        choice = null;
        icons = null;
        applied = null;
    }

    private void LateUpdate() => Apply(force: false);

    private void Apply(bool force)
    {
        if (!controller || choice == null || icons == null
            || !EclipseAccessFeature.IsEclipseLobby
            || !EclipseAccessRules.IsSelectableLevel(level)) return;
        MPEventSystemLocator locator = controller.GetComponentInParent<MPEventSystemLocator>();
        // Uses the user tied to this controller's event system, or the first local user if there
        // is none.
        RoR2.LocalUser user = locator && locator.eventSystem ? locator.eventSystem.localUser : null;
        user ??= LocalUserManager.GetFirstLocalUser();
        if (user == null) return;
        Sprite sprite = icons.Resolve(user, level);
        // A null sprite leaves the current icon alone. An unchanged sprite is skipped unless the
        // call is forced.
        if (!sprite || (!force && ReferenceEquals(sprite, applied))) return;
        if (controller.asyncImage != null)
            controller.asyncImage.SetAssetOrDirectReference(null, sprite);
        else if (controller.image)
            controller.image.sprite = sprite;
        applied = sprite;
    }

    private void OnDestroy()
    {
        if (!controller || choice == null) return;
        if (controller.asyncImage != null)
            controller.asyncImage.SetAssetOrDirectReference(choice.spriteReference, choice.sprite);
        else if (controller.image)
            controller.image.sprite = choice.sprite;
    }
}
