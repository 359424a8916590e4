/*
 * Shows a rich-text progress notice in the Eclipse lobby rule category for the local user's
 * preferred survivor. The notice is a clone of the category's tip prefab, made on the first update
 * that has a user and a survivor. It is hidden outside the Eclipse lobby, and destroyed together
 * with this component.
 */
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DalsaNia;

internal sealed class EclipseLobbyNote : MonoBehaviour
{
    private RuleCategoryController category;
    private GameObject notice;
    private TMP_Text label;
    private string last = "";

    internal void Configure(RuleCategoryController value)
    {
        category = value;
        // Only an existing notice is toggled; when there is none, Update creates it.
        if (notice != null) notice.SetActive(value != null);
    }

    private void Update()
    {
        if (!category || !EclipseAccessFeature.IsEclipseLobby)
        {
            if (notice != null) notice.SetActive(false);
            return;
        }

        MPEventSystemLocator locator = category.GetComponent<MPEventSystemLocator>();
        RoR2.LocalUser user = (locator && locator.eventSystem
            ? locator.eventSystem.localUser
            : null) ?? LocalUserManager.GetFirstLocalUser();
        RoR2.SurvivorDef survivor = user?.userProfile?.GetSurvivorPreference();
        if (user == null || !survivor) return;

        if (!notice)
        {
            notice = Object.Instantiate(category.tipPrefab, category.tipContainer);
            notice.name = "DalsaNia Eclipse badge notice";
            // Disables the clone's language text components before its label is taken over here.
            foreach (LanguageTextMeshController source in notice.GetComponentsInChildren<LanguageTextMeshController>(true))
                source.enabled = false;
            label = notice.GetComponentInChildren<TMP_Text>(true);
            last = "";
            if (label) label.richText = true;
            // The notice is turned off as a raycast target, so it doesn't catch pointer input
            // meant for the controls around it.
            foreach (Graphic graphic in notice.GetComponentsInChildren<Graphic>(true))
                graphic.raycastTarget = false;
        }

        int completed = EclipseRun.GetLocalUserSurvivorCompletedEclipseLevel(user, survivor);
        // The selected difficulty is mapped the same way, so Eclipse1 becomes 1.
        int selected = (int)PreGameController.instance.readOnlyRuleBook.FindDifficulty()
            - (int)DifficultyIndex.Eclipse1 + 1;
        string text = EclipseDescriptionText.Highlight(EclipseAccessRules.ProgressNotice(
            Language.GetString(survivor.displayNameToken), completed, selected));
        // The label is written only when the text changes, not every frame.
        if (label && last != text) { label.text = text; last = text; }
        notice.SetActive(true);
    }

    private void OnDestroy()
    {
        if (notice) Object.Destroy(notice);
    }
}
