/*
 * Checks the Eclipse access features. The lobby offers all eight Eclipse levels. A win grants only
 * the next badge, once per profile. The Eclipse screen is rearranged into an overview with tinted
 * badges and restored on disable, on a failed build or on Host.Stop. Lobby difficulty icons and a
 * tip show the preferred survivor's progress. Unit tests cover EclipseAccessRules,
 * EclipseAwardGate, EclipseOverviewLayout and EclipseDescriptionText. The Eclipse helper builds
 * local users holding badges, a lobby whose only game mode is EclipseRun, and a menu copying the
 * native hierarchy that the plugin moves parts of and later puts back.
 */
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;
using Xunit;

namespace DalsaNia.Tests;

/// <summary>The host's part for Eclipse: local users with badges, the lobby, the Eclipse screen (also the menu prefab).</summary>
static class Eclipse
{
	/// <summary>A local user preferring survivor S0; survivor Si holds its first badges[i] badges.</summary>
	internal static LocalUser User(params int[] badges)
	{
		var profile = new UserProfile();
		for (int i = 0; i < badges.Length; i++)
		{
			// ??= sets the preference only on the first pass, so S0 is always the preferred
			// survivor. Every call adds more survivors to the shared catalog.
			var survivor = new SurvivorDef("S" + i); SurvivorCatalog.survivors.Add(survivor); profile.survivorPreference ??= survivor;
			// Badges are granted in level order, so a count of 3 means levels 1 to 3.
			foreach (var badge in EclipseRun.GetEclipseLevelUnlockablesForSurvivor(survivor).Take(badges[i])) profile.GrantUnlockable(badge);
		}
		var user = new LocalUser { userProfile = profile }; LocalUserManager.localUsers.Add(user); return user;
	}

	internal static int Done(LocalUser user) => EclipseRun.GetLocalUserSurvivorCompletedEclipseLevel(user, user.userProfile.survivorPreference);

	internal static PreGameController Lobby(DifficultyIndex difficulty)
	{
		// The mode is marked as an asset and made the catalog's only game mode.
		var mode = new GameObject("EclipseRun").AddComponent<EclipseRun>(); Object.MarkAsAsset(mode);
		GameModeCatalog.gameModes.Clear(); GameModeCatalog.gameModes.Add(mode);
		var lobby = new GameObject("PreGameController").AddComponent<PreGameController>(); lobby.readOnlyRuleBook.difficulty = difficulty; return lobby;
	}

	/// <summary>The screen's native layout; medal sprites are named u(nearned), s(ilver) and g(old).</summary>
	internal static GameObject Menu(int levels = 8)
	{
		// The names and nesting here are the paths the tests look up later, such as Main
		// Panel/RightPanel.
		var root = Child("EclipseRunMenu", null); var main = Child("Main Panel", root); var right = Child("RightPanel", main);
		Child("GenericMenuButtonPanel", main); Child("SubmenuLegend", main);
		var bar = Child("SurvivorBar", right); bar.AddComponent<CharacterSelectBarController>(); bar.AddComponent<GridLayoutGroup>();
		Child("Icon", bar).AddComponent<SurvivorIconController>().survivorDef = SurvivorCatalog.survivors.FirstOrDefault();
		Child("ReadyButton", right).AddComponent<HGButton>();
		for (int i = 1; i <= levels; i++)
		{
			// Medals are numbered from level 1 up to levels. Menu(7) leaves level 8 without a
			// medal, which the icon test relies on.
			var medal = Child("Medal", right).AddComponent<EclipseDifficultyMedalDisplay>(); medal.eclipseLevel = i;
			// One-letter sprite names let Tones turn a set of images into a short string for
			// comparison.
			medal.unearnedSprite = new Sprite { name = "u" }; medal.incompleteSprite = new Sprite { name = "s" }; medal.completeSprite = new Sprite { name = "g" };
		}
		return root;
	}

	internal static GameObject Child(string name, GameObject parent) { var child = new GameObject(name, typeof(RectTransform)); if (parent) child.transform.SetParent(parent.transform, false); return child; }

	internal static EclipseRunScreenController Screen(GameObject menu)
	{ var name = Child("Name", menu); name.AddComponent<TextMeshProUGUI>(); var screen = menu.AddComponent<EclipseRunScreenController>(); screen.eclipseDifficultyName = name; return screen; }

	/// <summary>A choice controller per difficulty, each showing its native sprite "n".</summary>
	internal static Image[] Choices()
	{
		// Every difficulty choice starts with the sprite n. A tinted icon therefore shows up as a
		// different letter.
		return RuleCatalog.difficulty.choices.Select(choice =>
		{
			choice.sprite = new Sprite { name = "n" };
			var controller = Child("Choice", null).AddComponent<RuleChoiceController>(); controller.image = controller.gameObject.AddComponent<Image>();
			controller.UpdateChoiceDisplay(choice); return controller.image;
		}).ToArray();
	}

	/// <summary>
	/// An image with no sprite is written as a dash.
	/// </summary>
	internal static string Tones(IEnumerable<Image> images) => string.Concat(images.Select(image => image.sprite ? image.sprite.name : "-"));
}

public class EclipseAccessFeatureTests
{
	[Fact]
	public void LobbyOffersAllEightLevelsAndStoresTheSelectedOne()
	{
		var plugin = Host.Start(); Eclipse.User(0); var lobby = Eclipse.Lobby(DifficultyIndex.Eclipse5); var mode = (EclipseRun)GameModeCatalog.gameModes[0];
		Host.Step(3);
		// With no badges and Eclipse 5 selected, one recalculation is expected and the penalty
		// level follows the selection.
		Assert.Equal((1, 5), (lobby.recalculations, mode.penaltyLevel));
		// Of the 11 difficulty choices, the first three must be excluded and all eight Eclipse
		// levels included, even though this user holds no badge.
		Assert.Equal("---IIIIIIII", string.Concat(RuleCatalog.difficulty.choices.Select(c => lobby.mustInclude[c.globalIndex] ? "I" : lobby.mustExclude[c.globalIndex] ? "-" : "?")));
		lobby.readOnlyRuleBook.difficulty = DifficultyIndex.Eclipse8; Host.Step(3);
		Assert.Equal((2, 8), (lobby.recalculations, mode.penaltyLevel));
		lobby.StartRun();
		// Starting the run recalculates once more and keeps Eclipse 8.
		Assert.Equal((3, DifficultyIndex.Eclipse8), (lobby.recalculations, lobby.startedRun.selectedDifficulty));
		Host.Stop(plugin);
	}

	[Fact]
	public void WinGrantsOnlyTheNextBadgeOncePerProfile()
	{
		// The users hold 3, 7 and 8 badges.
		var plugin = Host.Start(); var behind = Eclipse.User(3); var last = Eclipse.User(7); var done = Eclipse.User(8);
		var run = Host.StartRun<EclipseRun>(difficulty: DifficultyIndex.Eclipse8);
		var report = new RunReport { gameEnding = new GameEndingDef { isWin = true } };
		// The win is reported twice. The second report must grant nothing more.
		run.OnClientGameOver(report); run.OnClientGameOver(report);
		// An E8 win takes the user at 3 only to 4, takes the user at 7 to 8, and leaves the user
		// at 8 unchanged.
		Assert.Equal((4, 8, 8), (Eclipse.Done(behind), Eclipse.Done(last), Eclipse.Done(done)));
		Assert.Equal((4, 8), (behind.userProfile.unlockables.Count, done.userProfile.unlockables.Count));
		Assert.Equal(2, Host.Log("Eclipse victory at E8").Length);
		Host.Stop(plugin);
	}
}

public class EclipseScreenTests
{
	[Fact]
	public void ScreenShowsTheOverviewRefreshesItAndUnloadRestoresIt()
	{
		// S0 holds 3 badges and S1 holds 1.
		var plugin = Host.Start(); var user = Eclipse.User(3, 1); var menu = Eclipse.Menu(); Eclipse.Screen(menu);
		Language.currentLanguage.strings["ECLIPSE_GAMEMODE_DESCRIPTION"] = "Eclipse mode.";
		Language.currentLanguage.strings["ECLIPSE_8_DESCRIPTION"] = "<mspace=0.5em>(8)</mspace> Permanent damage";
		var right = menu.transform.Find("Main Panel/RightPanel"); var bar = menu.GetComponentInChildren<GridLayoutGroup>().transform;
		Host.Step(1);
		var badges = menu.GetComponentsInChildren<Image>().Where(image => image.name.StartsWith("Eclipse ")).ToArray();
		// With two survivors the expected string fits one badge per level: gold when every
		// survivor holds it, silver when only some do, and unearned when none do.
		Assert.Equal("gssuuuuu", Eclipse.Tones(badges));
		// The native right panel is hidden and the survivor bar is moved into a scrolling
		// Viewport.
		Assert.False(right.gameObject.activeSelf); Assert.Equal("Viewport", bar.parent.name);
		Assert.Equal("Main Panel", menu.GetComponentInChildren<HGButton>().transform.parent.name);
		var texts = string.Join("|", menu.GetComponentsInChildren<TMP_Text>().Select(text => text.text));
		// S0_NAME is left as an unresolved token. The Eclipse 8 line is expected in its rewritten
		// form.
		Assert.Contains("S0_NAME: Eclipse badges", texts); Assert.Contains("Eclipse mode.", texts); Assert.Contains("Self-damaging abilities excluded", texts);
		// This grants S1 its level 2 badge. After .3 seconds the overview must have refreshed,
		// turning level 2 gold.
		user.userProfile.GrantUnlockable(EclipseRun.GetEclipseLevelUnlockablesForSurvivor(SurvivorCatalog.survivors[1])[1]); Host.Seconds(.3f);
		Assert.Equal("ggsuuuuu", Eclipse.Tones(badges));
		Host.Stop(plugin);
		// Host.Stop must undo every move and remove the added overview.
		Assert.True(right.gameObject.activeSelf); Assert.Same(right, bar.parent); Assert.Null(menu.transform.Find("Main Panel/DalsaNia Eclipse overview"));
	}

	[Theory, InlineData(false), InlineData(true)]
	public void DisablingTheScreenOrAFailedBuildRestoresTheNativeLayout(bool failing)
	{
		var plugin = Host.Start(); var user = Eclipse.User(3); var menu = Eclipse.Menu(); Eclipse.Screen(menu);
		// A null profile makes building the overview fail. The native layout must still come back,
		// and the failure is logged once.
		if (failing) user.userProfile = null;
		var right = menu.transform.Find("Main Panel/RightPanel");
		Host.Step(1); menu.SetActive(false);
		Assert.True(right.gameObject.activeSelf); Assert.Same(right, menu.GetComponentInChildren<CharacterSelectBarController>(true).transform.parent);
		Assert.Null(menu.transform.Find("Main Panel/DalsaNia Eclipse overview"));
		Assert.Equal(failing ? 1 : 0, Host.Log("Eclipse overview could not be built").Length);
		Host.Stop(plugin);
	}
}

public class EclipseLobbyTests
{
	[Fact]
	public void LobbyNoteAndChoiceIconsShowTheSurvivorsProgress()
	{
		var plugin = Host.Start(); Eclipse.User(3, 1); var lobby = Eclipse.Lobby(DifficultyIndex.Eclipse5);
		// The menu asset is registered but still pending, so icons keep their native sprite until
		// Pending is cleared.
		Addressables.Register(EclipseBadgeIcons.MenuAddress, Eclipse.Menu()); Addressables.Pending.Add(EclipseBadgeIcons.MenuAddress);
		var tip = Eclipse.Child("Tip", null); tip.AddComponent<TextMeshProUGUI>(); tip.AddComponent<LanguageTextMeshController>(); Object.MarkAsAsset(tip);
		var category = Eclipse.Child("Category", null).AddComponent<RuleCategoryController>(); category.tipPrefab = tip; category.tipContainer = (RectTransform)Eclipse.Child("Tips", null).transform;
		category.SetData(new RuleCategoryDef { children = { RuleCatalog.difficulty } }, new RuleChoiceMask(), lobby.readOnlyRuleBook);
		var choices = Eclipse.Choices(); Host.Step(2);
		Assert.Equal("nnnnnnnnnnn", Eclipse.Tones(choices));
		// S0 has completed level 3, so at the selected Eclipse 5 the tip names only the level 4
		// badge.
		Assert.EndsWith("A win at Eclipse 5 will only award the Eclipse 4 badge for S0_NAME.</b></color>", category.tipContainer.GetComponentInChildren<TMP_Text>().text);
		Addressables.Pending.Clear(); Host.Step(1);
		// The three non-Eclipse choices keep n. The Eclipse choices take the same tints as the
		// overview.
		Assert.Equal("nnngssuuuuu", Eclipse.Tones(choices));
		Host.Stop(plugin);
		// After stopping, the native icons return and the added tip is removed.
		Assert.Equal("nnnnnnnnnnn", Eclipse.Tones(choices)); Assert.Equal(0, category.tipContainer.childCount);
	}

	[Fact]
	public void AMenuLackingALevelKeepsNativeIcons()
	{
		var plugin = Host.Start(); Eclipse.User(3); Eclipse.Lobby(DifficultyIndex.Eclipse5);
		// A menu with only seven medals cannot supply a colour for level 8, so every icon stays
		// native and one warning is logged.
		Addressables.Register(EclipseBadgeIcons.MenuAddress, Eclipse.Menu(7)); var choices = Eclipse.Choices(); Host.Step(2);
		Assert.Equal("nnnnnnnnnnn", Eclipse.Tones(choices)); Assert.Single(Host.Log("Eclipse badge colors unavailable"));
		Host.Stop(plugin);
	}
}

public class EclipseAccessRulesTests
{
	[Theory, InlineData(0, 0, 1), InlineData(12, 9, 8)]
	public void WithoutAValidSelectionThePenaltyLevelIsTheClampedNative(int native, int selected, int expected) => Assert.Equal(expected, EclipseAccessRules.LobbyPenaltyLevel(native, selected));

	[Theory, InlineData(3, 0, "Select an Eclipse level."), InlineData(8, 5, "S has already earned all"), InlineData(3, 3, "A win at Eclipse 3 will not award")]
	public void ProgressNoticeNamesWhatAWinWouldAward(int completed, int selected, string start) => Assert.StartsWith(start, EclipseAccessRules.ProgressNotice("S", completed, selected));

	[Theory, InlineData(3, 7, false, 3), InlineData(3, 3, true, 3), InlineData(3, 9, true, 3), InlineData(-2, 1, true, 1)]
	public void OnlyAWinAboveProgressAdvancesOneBadge(int completed, int played, bool won, int expected) => Assert.Equal(expected, EclipseAccessRules.ProgressAfterWin(completed, played, won));
}

public class EclipseAwardGateTests
{
	[Fact]
	public void ALossDoesNotUseUpTheIdentitysAward()
	{
		var gate = new EclipseAwardGate<int>();
		// A loss returns false and does not use up identity 1's award, so the following win still
		// advances 3 to 4.
		Assert.False(gate.TryAward(1, 3, 7, false, out var after)); Assert.Equal(3, after);
		Assert.True(gate.TryAward(1, 3, 7, true, out after)); Assert.Equal(4, after);
	}
}

public class EclipseOverviewLayoutTests
{
	[Theory]
	[InlineData(500, 500, 10, 4, 20, 0, 3, 114, 324, 48.5, true)]
	[InlineData(500, 500, 2, 4, 20, 10, 1, 114, 124, 48.5, false)]
	[InlineData(double.NaN, -5, 3, 0, 0, 0, 3, 1, 1, 1, true)]
	public void RosterScrollsOnlyWhenItOverflows(double width, double height, int count, int columns, double hPad, double vPad, int rows, double cell, double viewport, double badge, bool scrolls)
	{
		var layout = EclipseOverviewLayout.Calculate(width, height, count, columns, hPad, vPad);
		// In the first row, three rows of 114 need more than the 324 viewport, so it scrolls. In
		// the second row, one row of 114 plus the padding of 10 gives 124 and does not scroll. In
		// the third row, a NaN width, a negative height and zero columns fall back to 1-unit sizes
		// with one column, so 3 entries make 3 rows. BadgeTop is always expected 56 below the
		// viewport's height.
		Assert.Equal((rows, cell, viewport, badge, scrolls, 56 + viewport), (layout.Rows, layout.CellSize, layout.ViewportHeight, layout.BadgeSize, layout.Scrolls, layout.BadgeTop));
	}
}

public class EclipseDescriptionTextTests
{
	[Fact]
	public void ReplaceLineSwapsOnlyItsLevelsLineAndKeepsOuterClosers()
	{
		// Only level 1's line is replaced, and the x is highlighted. The stray </style> after its
		// text is kept, and the (10) line is left alone even though it starts with the same digit.
		Assert.Equal("<mspace=1em>(1)</mspace> <color=#C586FF><b>x</b></color></style>\n<mspace=1em>(10)</mspace> d",
			EclipseDescriptionText.ReplaceLine("<mspace=1em>(1)</mspace> a <style=cIsHealth>b</style> c</style>\n<mspace=1em>(10)</mspace> d", 1, "x"));
		// At level 8 the plain description comes before the coloured part. At level 7 the text
		// starts with the colour tag.
		Assert.StartsWith("Permanent health loss from damage; <color", EclipseDescriptionText.Format(8, EclipseDescriptionText.Level8));
		Assert.StartsWith("<color", EclipseDescriptionText.Format(7, EclipseDescriptionText.Level8));
	}
}
