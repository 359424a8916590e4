/*
 * Picks the gray, silver or gold Eclipse medal sprite for a local user and level, from sprites
 * copied out of the game's Eclipse run menu prefab. Resolve loads the sprites the first time it is
 * called, then chooses a tone from the user's completed level for the preferred survivor and the
 * lowest completed level across all survivors. Each user's progress is cached and refreshed when
 * the profile or survivor changes or after 0.2 seconds. Any exception sets a permanent failure
 * flag, so every later call returns null. Dispose releases the prefab handle.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.UI;

namespace DalsaNia;

internal sealed class EclipseBadgeIcons : IDisposable
{
    internal const string MenuAddress = "RoR2/Base/EclipseRun/EclipseRunMenu.prefab";
    private readonly ManualLogSource log;
    private AsyncOperationHandle<GameObject>? menuAsset;
    private bool failed;
    /// <summary>
    /// Keyed by Eclipse level, and filled only by LoadSprites with levels that have all three
    /// sprites.
    /// </summary>
    private readonly Dictionary<int, (Sprite Unearned, Sprite Incomplete, Sprite Complete)> sprites = [];
    private readonly Dictionary<LocalUser, Progress> progress = [];

    internal EclipseBadgeIcons(ManualLogSource log) => this.log = log;

    /// <summary>
    /// Returns the lowest completed Eclipse level among visible survivors the user is entitled to,
    /// capped at 8. With completions 5, 3 and 7, it returns 3. It returns 0 when no survivor
    /// qualifies.
    /// </summary>
    internal static int AllSurvivorsCompleted(LocalUser user)
    {
        int value = 8;
        bool found = false;
        foreach (SurvivorDef survivor in SurvivorCatalog.orderedSurvivorDefs)
        {
            if (!survivor || survivor.hidden || !survivor.CheckUserHasRequiredEntitlement(user)) continue;
            found = true;
            value = Math.Min(value, EclipseRun.GetLocalUserSurvivorCompletedEclipseLevel(user, survivor));
            // Nothing can go below 0, so the rest of the scan is skipped.
            if (value == 0) break;
        }
        return found ? value : 0;
    }

    internal Sprite Resolve(LocalUser user, int level)
    {
        if (failed || !EclipseAccessRules.IsSelectableLevel(level)) return null;
        try
        {
            // Returns null while the prefab is still loading, so callers keep the native icon
            // until a later frame.
            if (sprites.Count == 0 && !LoadSprites()) return null;
            RoR2.SurvivorDef survivor = user.userProfile.GetSurvivorPreference();
            if (!survivor) return null;
            // The cache is rebuilt when the profile object or the preferred survivor changes, or
            // when it is 0.2 seconds old in unscaled time. This keeps the scan over all survivors
            // from running every frame.
            if (!progress.TryGetValue(user, out Progress current)
                || !ReferenceEquals(current.Profile, user.userProfile)
                || current.Survivor != survivor
                || Time.unscaledTime >= current.Expires)
            {
                current = new Progress(
                    user.userProfile,
                    survivor,
                    EclipseRun.GetLocalUserSurvivorCompletedEclipseLevel(user, survivor),
                    AllSurvivorsCompleted(user),
                    Time.unscaledTime + 0.2f);
                progress[user] = current;
            }

            (Sprite unearned, Sprite incomplete, Sprite complete) = sprites[level];
            // Any tone other than Silver or Gold falls back to the gray unearned sprite.
            return EclipseAccessRules.MedalTone(current.Completed, current.AllCompleted, level) switch
            {
                EclipseMedalTone.Silver => incomplete,
                EclipseMedalTone.Gold => complete,
                _ => unearned,
            };
        }
        catch (Exception error)
        {
            // The failure is final: later calls return null before any work is done.
            failed = true;
            log.LogWarning("Eclipse badge colors unavailable; native choice icons retained. Selection/progression are unaffected: " + error);
            return null;
        }
    }

    /// <summary>
    /// Returns false until the asynchronous load finishes. It throws if the load failed, or if
    /// fewer or more than eight selectable levels carry all three sprites.
    /// </summary>
    private bool LoadSprites()
    {
        // Reads the medal display's fields by reflection, public or not. A missing field throws,
        // which makes Resolve disable the feature.
        static FieldInfo Field(string name)
            => typeof(EclipseDifficultyMedalDisplay).GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?? throw new MissingFieldException(name);

        // The load is started only once, and later calls only poll the same handle.
        menuAsset ??= Addressables.LoadAssetAsync<GameObject>(MenuAddress);
        if (!menuAsset.Value.IsDone) return false;
        GameObject menu = menuAsset.Value.Result;
        if (menuAsset.Value.Status != AsyncOperationStatus.Succeeded || !menu)
            throw new InvalidOperationException("Native Eclipse medal assets are unavailable.");

        FieldInfo levelField = Field("eclipseLevel"), unearned = Field("unearnedSprite"),
            incomplete = Field("incompleteSprite"), complete = Field("completeSprite");
        // Inactive children are included, so medals that are hidden in the prefab are still read.
        foreach (EclipseDifficultyMedalDisplay medal in menu.GetComponentsInChildren<EclipseDifficultyMedalDisplay>(true))
        {
            int levelNumber = (int)levelField.GetValue(medal);
            var values = (unearned.GetValue(medal) as Sprite, incomplete.GetValue(medal) as Sprite, complete.GetValue(medal) as Sprite);
            if (EclipseAccessRules.IsSelectableLevel(levelNumber)
                && values.Item1 && values.Item2 && values.Item3)
                sprites[levelNumber] = values;
        }
        if (sprites.Count != 8)
            throw new InvalidOperationException("Eight complete native gray/silver/gold medal sets are required.");
        return true;
    }

    public void Dispose()
    {
        sprites.Clear();
        progress.Clear();
        // The handle is released only if a load was ever started.
        if (menuAsset.HasValue)
        {
            Addressables.Release(menuAsset.Value);
            menuAsset = null;
        }
    }

    /// <summary>
    /// An immutable snapshot of one user's progress, with the time at which it goes stale.
    /// </summary>
    private sealed class Progress
    {
        internal readonly RoR2.UserProfile Profile;
        internal readonly RoR2.SurvivorDef Survivor;
        internal readonly int Completed;
        internal readonly int AllCompleted;
        internal readonly float Expires;
        internal Progress(RoR2.UserProfile profile, RoR2.SurvivorDef survivor, int completed, int allCompleted, float expires)
        { Profile = profile; Survivor = survivor; Completed = completed; AllCompleted = allCompleted; Expires = expires; }
    }
}
