// Stand-in for the game's RoR2 assembly (Eclipse runs, lobby rules, Eclipse screens), used only to build and run this repo here.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace RoR2
{
	public class EclipseDifficultyMedalDisplay : MonoBehaviour { public int eclipseLevel; public Sprite unearnedSprite, incompleteSprite, completeSprite; }
	public class RuleChoiceDef { public DifficultyIndex difficultyIndex = DifficultyIndex.Invalid; public int globalIndex; public Sprite sprite; public object spriteReference; }
	public class RuleDef { public string globalName; public List<RuleChoiceDef> choices = new List<RuleChoiceDef>(); }
	public class RuleCategoryDef { public List<RuleDef> children = new List<RuleDef>(); }
	public class RuleChoiceMask
	{
		readonly bool[] bits = new bool[64];
		public bool this[int index] { get => bits[index]; set => bits[index] = value; }
	}
	/// <summary>The one rule here is Difficulty, with one choice per difficulty index.</summary>
	public static class RuleCatalog
	{
		public static readonly RuleDef difficulty = MakeDifficulty();
		static RuleDef MakeDifficulty() { var rule = new RuleDef { globalName = "Difficulty" }; for (var d = DifficultyIndex.Easy; d <= DifficultyIndex.Eclipse8; d++) rule.choices.Add(new RuleChoiceDef { difficultyIndex = d, globalIndex = (int)d }); return rule; }
		public static RuleDef FindRuleDef(string name) => name == difficulty.globalName ? difficulty : null;
	}
	public class RuleBook { public DifficultyIndex difficulty = DifficultyIndex.Normal; public DifficultyIndex FindDifficulty() => difficulty; }

	/// <summary>The lobby: its rule book's difficulty and the game mode's choice masks.</summary>
	public class PreGameController : NetworkBehaviour
	{
		public static PreGameController instance;
		public GameModeIndex gameModeIndex;
		public RuleBook readOnlyRuleBook = new RuleBook();
		public RuleChoiceMask mustInclude = new RuleChoiceMask(), mustExclude = new RuleChoiceMask();
		public int recalculations;
		public Run startedRun;
		protected void Awake() => instance = this;
		protected void OnDestroy() { if (instance == this) instance = null; }
		private void RecalculateModifierAvailability()
		{
			recalculations++; mustInclude = new RuleChoiceMask(); mustExclude = new RuleChoiceMask();
			var mode = GameModeCatalog.GetGameModePrefabComponent(gameModeIndex);
			if (mode) mode.OverrideRuleChoices(mustInclude, mustExclude, 0UL);
		}
		/// <summary>Starts a run of the lobby's game mode at the selected difficulty.</summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void StartRun()
		{
			var mode = GameModeCatalog.GetGameModePrefabComponent(gameModeIndex);
			if (!mode) return;
			startedRun = (Run)new GameObject("Run").AddComponent(mode.GetType());
			startedRun.selectedDifficulty = readOnlyRuleBook.FindDifficulty();
			NetworkServer.Spawn(startedRun.gameObject);
		}
	}

	public class EclipseRun : Run
	{
		public static int maxEclipseLevel = 8;
		public static int minUnlockableEclipseLevel = 2;
		/// <summary>The Eclipse level whose penalties apply, stored by OverrideRuleChoices.</summary>
		public int penaltyLevel;
		static readonly Dictionary<SurvivorDef, List<UnlockableDef>> unlockables = new Dictionary<SurvivorDef, List<UnlockableDef>>();
		/// <summary>One unlockable per level from minUnlockableEclipseLevel to maxEclipseLevel + 1: holding level L's means Eclipse L-1 was won.</summary>
		public static List<UnlockableDef> GetEclipseLevelUnlockablesForSurvivor(SurvivorDef survivor)
		{
			if (!unlockables.TryGetValue(survivor, out var list))
			{
				list = new List<UnlockableDef>();
				for (int level = minUnlockableEclipseLevel; level <= maxEclipseLevel + 1; level++) list.Add(new UnlockableDef("Eclipse." + survivor.name + "." + level));
				unlockables[survivor] = list;
			}
			return new List<UnlockableDef>(list);
		}
		/// <summary>The highest Eclipse level won in a row from the first one.</summary>
		public static int GetLocalUserSurvivorCompletedEclipseLevel(LocalUser localUser, SurvivorDef survivor)
		{
			int level = minUnlockableEclipseLevel - 1;
			foreach (var unlockable in GetEclipseLevelUnlockablesForSurvivor(survivor)) { if (!localUser.userProfile.HasUnlockable(unlockable)) break; level++; }
			return level - 1;
		}
		static int UnlockedLevel()
		{
			var user = LocalUserManager.GetFirstLocalUser(); var survivor = user?.userProfile?.GetSurvivorPreference();
			return survivor ? GetLocalUserSurvivorCompletedEclipseLevel(user, survivor) + 1 : 1;
		}
		/// <summary>The lobby offers Eclipse 1 up to the next unbeaten level (capped at maxEclipseLevel) and stores that level.</summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public override void OverrideRuleChoices(RuleChoiceMask mustInclude, RuleChoiceMask mustExclude, ulong runSeed)
		{
			int level = Math.Min(UnlockedLevel(), maxEclipseLevel);
			penaltyLevel = level;
			List<RuleChoiceDef> choices = RuleCatalog.FindRuleDef("Difficulty").choices;
			for (int i = 0; i < choices.Count; i++)
			{
				int choiceLevel = (int)choices[i].difficultyIndex - (int)DifficultyIndex.Eclipse1 + 1;
				bool allowed = choiceLevel >= 1 && choiceLevel <= level;
				mustInclude[choices[i].globalIndex] = allowed;
				mustExclude[choices[i].globalIndex] = !allowed;
			}
		}
		/// <summary>A win grants each local user's survivor the unlockable of the next level after the one played.</summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public override void OnClientGameOver(RunReport runReport)
		{
			base.OnClientGameOver(runReport);
			if (!runReport.gameEnding || !runReport.gameEnding.isWin) return;
			int level = (int)selectedDifficulty - (int)DifficultyIndex.Eclipse1 + 1;
			IReadOnlyList<LocalUser> users = LocalUserManager.readOnlyLocalUsersList;
			for (int i = 0; i < users.Count; i++)
			{
				SurvivorDef survivor = users[i].userProfile.GetSurvivorPreference();
				if (!survivor) continue;
				List<UnlockableDef> unlocks = GetEclipseLevelUnlockablesForSurvivor(survivor);
				int index = level + 1 - minUnlockableEclipseLevel;
				if (index < 0 || index >= unlocks.Count) continue;
				users[i].userProfile.GrantUnlockable(unlocks[index]);
			}
		}
	}
}

namespace RoR2.UI
{
	public class MPEventSystem : MonoBehaviour { public LocalUser localUser; public GameObject currentSelectedGameObject; }
	public class MPEventSystemLocator : MonoBehaviour { public MPEventSystem eventSystem; }
	public class LanguageTextMeshController : MonoBehaviour { public string token; }
	public class HGButton : MonoBehaviour { }
	public class CharacterSelectBarController : MonoBehaviour { }
	public class SurvivorIconController : MonoBehaviour { public SurvivorDef survivorDef; }
	/// <summary>An image that shows an addressable sprite or a direct one.</summary>
	public class AssetOrDirectImage { public Image image; public object reference; public void SetAssetOrDirectReference(object assetReference, Sprite direct) { reference = assetReference; if (image) image.sprite = direct; } }

	/// <summary>The Eclipse run screen: shows the selected survivor when it starts and whenever asked.</summary>
	public class EclipseRunScreenController : MonoBehaviour
	{
		public GameObject eclipseDifficultyName;
		public SurvivorDef displayedSurvivor;
		protected void Start() => UpdateDisplayedSurvivor();
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void UpdateDisplayedSurvivor() { displayedSurvivor = LocalUserManager.GetFirstLocalUser()?.userProfile?.GetSurvivorPreference(); }
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnDisable() { }
	}

	public class RuleCategoryController : MonoBehaviour
	{
		public GameObject tipPrefab; public RectTransform tipContainer; public RuleCategoryDef currentCategory;
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void SetData(RuleCategoryDef categoryDef, RuleChoiceMask availability, RuleBook ruleBook) { currentCategory = categoryDef; }
	}

	public class RuleChoiceController : MonoBehaviour
	{
		public Image image; public AssetOrDirectImage asyncImage;
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void UpdateChoiceDisplay(RuleChoiceDef displayChoiceDef) { if (displayChoiceDef != null && image) image.sprite = displayChoiceDef.sprite; }
	}
}
