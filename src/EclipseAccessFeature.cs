/*
 * Changes Eclipse runs through IL and On hooks. The capped level stored in the first local of
 * OverrideRuleChoices is passed through EclipseAccessRules.LobbyPenaltyLevel together with the
 * lobby's Eclipse level. Each difficulty choice is forced in or out of the rule masks by
 * EclipseAccessRules.IsSelectableLevel. The native end-of-run unlock grant is replaced by one that
 * a per-run EclipseAwardGate decides. EclipseAccessPatterns finds the exact instructions and
 * throws when the method shape differs, EclipseAccessPatchEmitter rewrites there, and the feature
 * supplies the delegates. UI hooks attach views, lobby notes and difficulty icons, which Tick
 * refreshes and Dispose tears down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using MonoMod.Cil;
using Mono.Cecil;
using Mono.Cecil.Cil;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;

namespace DalsaNia {
    internal static class EclipseAccessPatterns {
        /// <summary>
        /// Finds the single load of EclipseRun.maxEclipseLevel that is directly followed by
        /// Math.Min and a store to local 0. It returns that store, so code emitted before it can
        /// replace the value on the stack. Zero matches or several matches throw.
        /// </summary>
        internal static Instruction Selection(MethodDefinition method) {
            var items = method.Body.Instructions.Where(instruction=>instruction.Operand is FieldReference field && field.FullName=="System.Int32 RoR2.EclipseRun::maxEclipseLevel" && instruction.Next?.Operand is MethodReference min && min.FullName=="System.Int32 System.Math::Min(System.Int32,System.Int32)" && instruction.Next.Next?.OpCode==OpCodes.Stloc_0).ToArray();
            if(items.Length!=1)throw new InvalidOperationException("Expected one native Eclipse level cap.");
            return items[0].Next.Next;
        }
        /// <summary>
        /// First checks that OnClientGameOver is called exactly once and that GameEndingDef.isWin
        /// is read. It then requires exactly one GrantUnlockable call and one SurvivorDef local,
        /// and returns that call.
        /// </summary>
        internal static Instruction Award(MethodDefinition method) {
            if(method.Body.Instructions.Count(instruction=>instruction.Operand is MethodReference called && called.FullName=="System.Void RoR2.Run::OnClientGameOver(RoR2.RunReport)")!=1||!method.Body.Instructions.Any(instruction=>instruction.Operand is FieldReference field && field.FullName=="System.Boolean RoR2.GameEndingDef::isWin"))throw new InvalidOperationException("Eclipse victory/report structure changed.");
            var items=method.Body.Instructions.Where(instruction=>instruction.Operand is MethodReference called && called.FullName=="System.Void RoR2.UserProfile::GrantUnlockable(RoR2.UnlockableDef)").ToArray();
            if(items.Length!=1||method.Body.Variables.Count(item=>item.VariableType.FullName=="RoR2.SurvivorDef")!=1)throw new InvalidOperationException("Eclipse survivor award path changed.");
            return items[0];
        }
    }

    internal static class EclipseAccessPatchEmitter {
        internal static void Selection(ILContext il,Action<ILCursor> emitSelect) {
            var cursor=new ILCursor(il);
            cursor.Goto(EclipseAccessPatterns.Selection(il.Method));
            // The cursor sits before the store, so pushing the run leaves (level, run) on the
            // stack. The emitted delegate returns the value that local 0 receives.
            cursor.Emit(OpCodes.Ldarg_0);
            emitSelect(cursor);
        }
        internal static void Award(ILContext il,Action<ILCursor> emitAward) {
            var cursor=new ILCursor(il);
            cursor.Goto(EclipseAccessPatterns.Award(il.Method));
            // At the GrantUnlockable call the stack holds the profile and the unlockable. Pushing
            // the survivor local and the run, then removing the call, lets the emitted delegate
            // take all four values in place of the native grant.
            var survivor=il.Body.Variables.Single(variable=>variable.VariableType.FullName=="RoR2.SurvivorDef");
            cursor.Emit(OpCodes.Ldloc,survivor);
            cursor.Emit(OpCodes.Ldarg_0);
            cursor.Remove();
            emitAward(cursor);
        }
    }

    internal sealed class EclipseAccessFeature : IDisposable {
        internal bool Ready{get;private set;}
        private readonly ManualLogSource log;
        private readonly EclipseBadgeIcons badgeIcons;
        private readonly HashSet<EclipseDifficultyIcon> difficultyIcons=new HashSet<EclipseDifficultyIcon>();
        /// <summary>
        /// Weak keys let each run's award state go away with its EclipseRun.
        /// </summary>
        private readonly ConditionalWeakTable<EclipseRun,RunState> runs=new ConditionalWeakTable<EclipseRun,RunState>();
        private readonly Dictionary<EclipseRunScreenController,EclipseOverviewView> views=new Dictionary<EclipseRunScreenController,EclipseOverviewView>();
        private readonly HashSet<EclipseLobbyNote> notes=new HashSet<EclipseLobbyNote>();
        private Func<SurvivorDef,List<UnlockableDef>> unlocksForSurvivor;
        private Action<PreGameController> recalculate;
        private PreGameController lastLobby;
        private int lastLobbyLevel;
        private bool uiWarning;
        internal EclipseAccessFeature(ManualLogSource log){this.log=log;this.badgeIcons=new EclipseBadgeIcons(log);}
        /// <summary>
        /// True only when a lobby exists and its game mode prefab is an EclipseRun.
        /// </summary>
        internal static bool IsEclipseLobby=>PreGameController.instance&&RoR2.GameModeCatalog.GetGameModePrefabComponent(PreGameController.instance.gameModeIndex) is EclipseRun;
        internal void Enable(){try{
            // Both reflected methods are bound before any hook is attached, so a missing method
            // aborts Enable with nothing hooked.
            var unlocks=typeof(EclipseRun).GetMethod("GetEclipseLevelUnlockablesForSurvivor",BindingFlags.Public|BindingFlags.Static|BindingFlags.NonPublic)??throw new MissingMethodException("Eclipse survivor unlock list");
            unlocksForSurvivor=(Func<SurvivorDef,List<UnlockableDef>>)unlocks.CreateDelegate(typeof(Func<SurvivorDef,List<UnlockableDef>>));
            var recalc=typeof(PreGameController).GetMethod("RecalculateModifierAvailability",BindingFlags.Public|BindingFlags.Instance|BindingFlags.NonPublic)??throw new MissingMethodException("Lobby modifier recalculation");
            recalculate=(Action<PreGameController>)recalc.CreateDelegate(typeof(Action<PreGameController>));
            IL.RoR2.EclipseRun.OnClientGameOver+=PatchAward;
            IL.RoR2.EclipseRun.OverrideRuleChoices+=PatchSelection;
            On.RoR2.EclipseRun.OverrideRuleChoices+=Choices;
            On.RoR2.UI.EclipseRunScreenController.UpdateDisplayedSurvivor+=Display;
            On.RoR2.UI.EclipseRunScreenController.OnDisable+=Hide;
            On.RoR2.UI.RuleCategoryController.SetData+=Category;
            On.RoR2.PreGameController.StartRun+=StartRun;
            On.RoR2.UI.RuleChoiceController.UpdateChoiceDisplay+=ChoiceDisplay;
            Ready=true;
        }catch(Exception e){Dispose();log.LogError("Eclipse access unavailable; native selection/progression retained: "+e);}}
        /// <summary>
        /// The lobby level offsets the difficulty index so that Eclipse1 gives 1; with no lobby, 0
        /// is passed.
        /// </summary>
        private void PatchSelection(ILContext il)=>EclipseAccessPatchEmitter.Selection(il,cursor=>cursor.EmitDelegate<Func<int,EclipseRun,int>>((native,run)=>EclipseAccessRules.LobbyPenaltyLevel(native,PreGameController.instance ? (int)PreGameController.instance.readOnlyRuleBook.FindDifficulty()-(int)DifficultyIndex.Eclipse1+1 : 0)));
        /// <summary>
        /// Runs after the native rules. Each selectable level is forced into mustInclude and out of
        /// mustExclude, and every other level the reverse.
        /// </summary>
        private void Choices(On.RoR2.EclipseRun.orig_OverrideRuleChoices orig,EclipseRun self,RuleChoiceMask mustInclude,RuleChoiceMask mustExclude,ulong seed){orig(self,mustInclude,mustExclude,seed);foreach(var choice in RuleCatalog.FindRuleDef("Difficulty").choices){bool selectable=EclipseAccessRules.IsSelectableLevel((int)choice.difficultyIndex-(int)DifficultyIndex.Eclipse1+1);mustInclude[choice.globalIndex]=selectable;mustExclude[choice.globalIndex]=!selectable;}}
        private void PatchAward(ILContext il)=>EclipseAccessPatchEmitter.Award(il,cursor=>cursor.EmitDelegate<Action<UserProfile,UnlockableDef,SurvivorDef,EclipseRun>>(Award));
        /// <summary>
        /// requested is the award's list position shifted by minUnlockableEclipseLevel; with a
        /// minimum of 2, index 0 gives 1.
        /// </summary>
        private void Award(UserProfile profile,UnlockableDef nativeAward,SurvivorDef survivor,EclipseRun run){if(profile==null||!survivor||!nativeAward||!run)return;var state=runs.GetValue(run,_=>new RunState());var key=(profile,survivor);var unlocks=unlocksForSurvivor(survivor);int requested=unlocks.IndexOf(nativeAward)+EclipseRun.minUnlockableEclipseLevel-1;
            if(!unlocks.Contains(nativeAward)){log.LogWarning("Unknown Eclipse award; no progression was granted.");return;}
            // before counts owned unlocks from the start of the list and stops at the first null
            // or unowned one, so later gaps are ignored.
            int before=0;foreach(var item in unlocks){if(!item)break;if(!profile.HasUnlockable(item))break;before++;}
            // The gate is keyed by profile and survivor within this run. If it returns false,
            // nothing is granted; otherwise completed is the level that now counts.
            if(!state.Awards.TryAward(key,before,requested,true,out int completed))return;
            // Maps completed back to the next badge's index; with a minimum of 2, completed 3
            // gives index 2.
            int i=completed+1-EclipseRun.minUnlockableEclipseLevel;
            if(i<0||i>=unlocks.Count||!unlocks[i]){log.LogWarning("Next Eclipse badge is unavailable; no progression was granted.");return;}
            profile.GrantUnlockable(unlocks[i]);
            log.LogInfo($"Eclipse victory at E{requested}: this survivor's progress advanced E{before} -> E{completed}.");
        }
        /// <summary>
        /// A view is built at most once per screen controller. The uiWarning flag, shared with
        /// Tick, limits UI errors to one log.
        /// </summary>
        private void Display(On.RoR2.UI.EclipseRunScreenController.orig_UpdateDisplayedSurvivor orig,EclipseRunScreenController self){orig(self);if(!Ready||views.ContainsKey(self))return;try{views.Add(self,new EclipseOverviewView(self));}catch(Exception e){if(!uiWarning){uiWarning=true;log.LogError("Eclipse overview could not be built: "+e);}}}
        /// <summary>
        /// The view is removed and disposed before native OnDisable, so a re-enabled screen gets a
        /// fresh view from Display.
        /// </summary>
        private void Hide(On.RoR2.UI.EclipseRunScreenController.orig_OnDisable orig,EclipseRunScreenController self){if(views.TryGetValue(self,out var view)){views.Remove(self);view.Dispose();}orig(self);}
        private void Category(On.RoR2.UI.RuleCategoryController.orig_SetData orig,RuleCategoryController self,RuleCategoryDef category,RuleChoiceMask availability,RuleBook book){orig(self,category,availability,book);var note=self.GetComponent<EclipseLobbyNote>();bool eclipse=Ready&&IsEclipseLobby&&category.children.Any(rule=>rule.globalName=="Difficulty");
            // Only the category holding the Difficulty rule in an Eclipse lobby gets a note. A
            // note already on any other category is configured with null.
            if(eclipse&&!note){note=self.gameObject.AddComponent<EclipseLobbyNote>();notes.Add(note);}if(note)note.Configure(eclipse?self:null);}
        private void ChoiceDisplay(On.RoR2.UI.RuleChoiceController.orig_UpdateChoiceDisplay orig,RuleChoiceController self,RuleChoiceDef choice){
            orig(self,choice);
            var decorator=self.GetComponent<EclipseDifficultyIcon>();
            if(choice==null){if(decorator)decorator.Clear();return;}
            int level=(int)choice.difficultyIndex-(int)DifficultyIndex.Eclipse1+1;
            // Icons are cleared for choices that are not selectable Eclipse levels, so a reused
            // controller does not keep a stale icon.
            if(!Ready||!IsEclipseLobby||!EclipseAccessRules.IsSelectableLevel(level)){if(decorator)decorator.Clear();return;}
            if(!decorator){decorator=self.gameObject.AddComponent<EclipseDifficultyIcon>();difficultyIcons.Add(decorator);}
            decorator.Configure(self,choice,badgeIcons);
        }
        /// <summary>
        /// Modifier availability is recalculated on the server just before the native start.
        /// </summary>
        private void StartRun(On.RoR2.PreGameController.orig_StartRun orig,PreGameController self){if(Ready&&NetworkServer.active&&IsEclipseLobby)recalculate(self);orig(self);}
        /// <summary>
        /// Views whose controller is destroyed or inactive are skipped. A view that throws is
        /// disposed.
        /// </summary>
        internal void Tick(){if(!Ready)return;foreach(var pair in views){if(pair.Key&&pair.Key.isActiveAndEnabled){try{pair.Value.Tick();}catch(Exception e){pair.Value.Dispose();if(!uiWarning){uiWarning=true;log.LogError("Eclipse overview update failed; native layout restored: "+e);}}}}
            var lobby=PreGameController.instance;
            // Leaving the server or the Eclipse lobby forgets the last lobby and level, so the
            // next Eclipse lobby triggers a recalculation.
            if(!NetworkServer.active||!IsEclipseLobby){lastLobby=null;lastLobbyLevel=0;return;}
            int level=(int)lobby.readOnlyRuleBook.FindDifficulty()-(int)DifficultyIndex.Eclipse1+1;
            // Recalculates only when the lobby or its selected level changes; moving once from E3
            // to E5 gives one recalculation and one log line.
            if(EclipseAccessRules.IsSelectableLevel(level)&&(lastLobby!=lobby||level!=lastLobbyLevel)){lastLobby=lobby;lastLobbyLevel=level;recalculate(lobby);log.LogInfo($"Eclipse lobby native difficulty selection: E{level}; E1-E8 remain available.");}
        }
        /// <summary>
        /// Also serves as Enable's failure cleanup. Every handler is unhooked before the UI objects
        /// are destroyed: notes through Destroy, icons through DestroyImmediate, and badge icons
        /// last.
        /// </summary>
        public void Dispose(){Ready=false;
            On.RoR2.UI.RuleChoiceController.UpdateChoiceDisplay-=ChoiceDisplay;
            On.RoR2.UI.RuleCategoryController.SetData-=Category;On.RoR2.PreGameController.StartRun-=StartRun;
            On.RoR2.UI.EclipseRunScreenController.UpdateDisplayedSurvivor-=Display;On.RoR2.UI.EclipseRunScreenController.OnDisable-=Hide;
            On.RoR2.EclipseRun.OverrideRuleChoices-=Choices;IL.RoR2.EclipseRun.OverrideRuleChoices-=PatchSelection;IL.RoR2.EclipseRun.OnClientGameOver-=PatchAward;
            foreach(var view in views.Values)view.Dispose();views.Clear();
            foreach(var note in notes)if(note)UnityEngine.Object.Destroy(note);notes.Clear();
            foreach(var decorator in difficultyIcons)if(decorator)UnityEngine.Object.DestroyImmediate(decorator);difficultyIcons.Clear();
            badgeIcons.Dispose();}
        /// <summary>
        /// One award gate per run, keyed by profile and survivor.
        /// </summary>
        private sealed class RunState { public readonly EclipseAwardGate<(UserProfile,SurvivorDef)> Awards=new EclipseAwardGate<(UserProfile,SurvivorDef)>(); }
    }
}
