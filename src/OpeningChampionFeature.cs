/*
 * Adds an optional opening champion to Eclipse runs and changes two vanilla rules while it is
 * active. The health hook keeps starting health from being halved, and the gold hook rewrites the
 * enemy payout for the champions it spawned. On each qualifying stage, the server calls Tick
 * repeatedly. Tick waits for living players and director state, then picks one weighted Champions
 * card from the live stage pool and finds a spot near where the players entered. Spawn and
 * Configure then create the monster, add any rolled elite, and set its rewards from the monster
 * director's coefficients. OpeningAttemptGate limits each stage to one attempt, and ResetStage
 * clears all per-stage state between stages.
 */
using BepInEx.Logging;
using MonoMod.Cil;
using Mono.Cecil;
using Mono.Cecil.Cil;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DalsaNia
{
    internal sealed class OpeningChampionFeature:IDisposable
    {
        /// <summary>
        /// Matches DirectorCore.TryGetSpawnPosition with the instance as the first parameter, so
        /// Enable can bind it as an open-instance delegate.
        /// </summary>
        private delegate bool PositionFinder(DirectorCore core,DirectorSpawnRequest request,
            out SpawnPositionResult result);
        private readonly Func<PhaseSettings> settings,descriptionSettings;
        private readonly ManualLogSource log;
        /// <summary>
        /// Lets the gold hook tell this feature's spawns apart from ordinary monsters; it is
        /// cleared on every stage reset.
        /// </summary>
        private readonly HashSet<CharacterMaster> champions=new();
        private FieldInfo categories,eliteTiers;
        private PositionFinder findPosition;
        private OpeningAttemptGate gate=new();
        private Stage stage;
        private uint ordinal;
        private Xoroshiro128Plus rng;
        private DirectorCard card;
        private CharacterSpawnCard spawnCard;
        private Vector3 entry;
        /// <summary>
        /// The two attached flags record which IL hooks were added, so Dispose removes only those;
        /// fallbackLogged limits the elite fallback warning to once per stage.
        /// </summary>
        private bool entryCaptured,healthAttached,goldAttached,fallbackLogged;
        /// <summary>
        /// elapsed drives the 30-second timeout, and retry spaces attempts 0.5 s apart; the two
        /// rolls are drawn once per stage so that retries keep the same elite outcome.
        /// </summary>
        private float elapsed,retry,eliteRoll,tierRoll;

        internal bool Ready{get;private set;}
        /// <summary>
        /// Checked each time it is read, so the hooks follow setting changes made during a run; it
        /// needs a successful Enable, the setting switched on, an EclipseRun and a difficulty of at
        /// least Eclipse1.
        /// </summary>
        private bool Active=>Ready&&settings()?.OpeningChampion==true&&Run.instance is EclipseRun&&
            Run.instance.selectedDifficulty>=DifficultyIndex.Eclipse1;

        internal OpeningChampionFeature(Func<PhaseSettings> settings,Func<PhaseSettings> descriptionSettings,
            ManualLogSource log)
        {this.settings=settings;this.descriptionSettings=descriptionSettings;this.log=log;}

        /// <summary>
        /// Resolves every reflected member before attaching any hook, so a schema mismatch fails
        /// before any game code is patched.
        /// </summary>
        internal void Enable()
        {
            try
            {
                categories=typeof(ClassicStageInfo).GetField("modifiableMonsterCategories",
                    BindingFlags.Instance|BindingFlags.NonPublic)??
                    throw new MissingFieldException("ClassicStageInfo.modifiableMonsterCategories");
                if(categories.FieldType!=typeof(DirectorCardCategorySelection))
                    throw new InvalidOperationException("Live monster category schema changed.");
                var method=typeof(DirectorCore).GetMethod("TryGetSpawnPosition",
                    BindingFlags.Instance|BindingFlags.Public)??
                    throw new MissingMethodException("DirectorCore.TryGetSpawnPosition");
                // Throws if the method's signature no longer matches PositionFinder; the catch
                // below handles that like any other missing member.
                findPosition=(PositionFinder)method.CreateDelegate(typeof(PositionFinder));
                eliteTiers=typeof(CombatDirector).GetField("eliteTiers",
                    BindingFlags.NonPublic|BindingFlags.Public|BindingFlags.Static)??
                    throw new MissingFieldException("CombatDirector.eliteTiers");
                // MonoMod applies an IL manipulator as it is attached, so a pattern-match
                // exception from Health or Gold is raised here and reaches the catch.
                IL.RoR2.CharacterMaster.OnBodyStart+=Health;healthAttached=true;
                IL.RoR2.DeathRewards.OnKilledServer+=Gold;goldAttached=true;
                On.RoR2.Language.GetLocalizedStringByToken+=Description;Ready=true;
            }
            catch(Exception e)
            {
                // Undoes any hook attached before the failure; Ready stays false, so Active is
                // false and the feature does nothing.
                IL.RoR2.CharacterMaster.OnBodyStart-=Health;IL.RoR2.DeathRewards.OnKilledServer-=Gold;
                healthAttached=goldAttached=false;Ready=false;
                log.LogError("E1 replacement unavailable; vanilla starting health and rewards retained: "+e);
            }
        }

        private void Health(ILContext il)
        {
            // The returned offset points at the 0.5 constant; the cursor goes one past it, so the
            // delegate takes that pushed value and returns 1 when active.
            int offset=SpawningPatchPatterns.HealthMultiplier(il.Body.Instructions.ToArray());
            var cursor=new ILCursor(il){Index=offset+1};
            cursor.EmitDelegate<Func<float,float>>((float vanilla)=>Active?1f:vanilla);
        }

        private void Gold(ILContext il)
        {
            // The offset is the ldc.i4.0 just after the loaded amount; emitting there puts the
            // DeathRewards instance on the stack and replaces the amount before GiveTeamMoney
            // runs.
            int offset=SpawningPatchPatterns.GoldAmount(il.Body.Instructions.ToArray());
            var cursor=new ILCursor(il){Index=offset};
            cursor.Emit(OpCodes.Ldarg_0);
            cursor.EmitDelegate<Func<uint,DeathRewards,uint>>((uint amount,DeathRewards rewards)=>
            {
                var body=rewards.GetComponent<CharacterBody>();
                // Changes only the payout of masters recorded in champions; every other kill
                // passes its amount through unchanged.
                return Active&&body&&body.master&&champions.Contains(body.master)?
                    SpawningRules.ChampionGold(amount):amount;
            });
        }

        /// <summary>
        /// Sets the ordinal back to zero, so each run's first stage seeds with ordinal 1.
        /// </summary>
        internal void BeginRun(){ResetStage();ordinal=0;}
        internal void StageStarted(Stage current)
        {
            // Runs only on the server, and only once per Stage object; a repeated call for the
            // same stage does nothing.
            if(!NetworkServer.active||stage==current)return;
            ResetStage();stage=current;ordinal++;
            var scene=SceneCatalog.GetSceneDefForCurrentScene();
            // On a skipped stage, rng stays null from ResetStage, so Tick returns at its guard.
            if(!Active||!scene||!SpawningRules.OpeningScene(scene.cachedName)){gate.Stop();return;}
            // The seed is fixed by the run seed and the stage ordinal; because * binds tighter
            // than ^, the ordinal is multiplied before the XORs. Both elite rolls are drawn here,
            // ahead of any card roll.
            rng=new Xoroshiro128Plus(Run.instance.seed^ordinal*15074714826142052245UL^
                6067572782258079025UL);eliteRoll=rng.nextNormalizedFloat;tierRoll=rng.nextNormalizedFloat;
        }

        internal void Tick(float delta,bool departing)
        {
            // Returns early once the gate has finished, or when no stage was set up or the feature
            // turned off mid-stage.
            if(!NetworkServer.active||gate.Finished||!stage||!Active||rng==null)return;
            elapsed+=delta;retry-=delta;
            // elapsed grows only while the guards above pass, so the 30-second limit counts only
            // time on an active stage.
            if(departing||Run.instance.isGameOverServer||elapsed>=30f)
            {Stop("stage departure/game over or 30-second readiness/placement timeout");return;}
            // Leaving early when no players are alive or a stage singleton is missing still uses
            // the 0.5 s retry, so the next check comes half a second later.
            if(retry>0)return;retry=.5f;var players=LivingPlayers();
            if(players.Count==0||!SceneInfo.instance||!ClassicStageInfo.instance||!DirectorCore.instance)return;
            // The first living player's position becomes the fixed placement anchor for the whole
            // stage.
            if(!entryCaptured){entry=players[0].corePosition;entryCaptured=true;}
            try
            {
                if(card==null)SelectCard();
                // If SelectCard called Stop, the card stays null and later ticks exit through
                // gate.Finished.
                if(card==null||spawnCard==null)return;
                // Without a node graph of the card's type, no position can be found, so this tick
                // waits.
                if(!SceneInfo.instance.GetNodeGraph(spawnCard.nodeGraphType))return;
                var rule=new DirectorPlacementRule{placementMode=DirectorPlacementRule.PlacementMode.Approximate,
                    position=entry,minDistance=35,maxDistance=80,preventOverhead=card.preventOverhead,
                    IgnoreSwarmsArtifact=true};
                var request=new DirectorSpawnRequest(spawnCard,rule,rng){teamIndexOverride=TeamIndex.Monster,
                    ignoreTeamMemberLimit=false};
                if(!findPosition(DirectorCore.instance,request,out var position))return;
                // Rejects positions closer than 35 units to the entry point or 25 units to any
                // living player; the next try comes after the retry delay.
                if ((position.position - entry).sqrMagnitude < 35f * 35f ||
                    players.Any(body => (body.corePosition - position.position).sqrMagnitude <
                        25f * 25f))
                    return;
                Spawn(request,position);
            }catch(Exception e){Stop("spawn unavailable: "+e);}
        }

        /// <summary>
        /// Counts only participating users whose player-controlled body exists and is alive.
        /// </summary>
        private static List<CharacterBody> LivingPlayers()
        {
            var result=new List<CharacterBody>();
            foreach(var user in NetworkUser.readOnlyInstancesList)
                if(user&&user.isParticipating&&user.master)
                {
                    var body=user.master.GetBody();
                    if(body&&body.isPlayerControlled&&body.healthComponent&&body.healthComponent.alive)
                        result.Add(body);
                }
            return result;
        }

        /// <summary>
        /// Reads the stage's current modifiable categories, so the pick reflects the live pool.
        /// </summary>
        private void SelectCard()
        {
            var selection=(DirectorCardCategorySelection)categories.GetValue(ClassicStageInfo.instance);
            if(!selection)return;
            var candidates=new List<(DirectorCard card,CharacterSpawnCard spawn,float weight)>();
            foreach(var category in selection.categories)
            {
                if(!string.Equals(category.name,"Champions",StringComparison.OrdinalIgnoreCase)||
                    category.selectionWeight<=0)continue;
                // total includes cards that the loop below skips, so the eligible weights in a
                // category can add up to less than its selection weight.
                float total=category.cards.Where(candidate=>candidate!=null&&candidate.selectionWeight>0)
                    .Sum(candidate=>candidate.selectionWeight);
                if(total<=0)continue;
                foreach(var candidate in category.cards)
                {
                    if(candidate==null||candidate.selectionWeight<=0||candidate.isExclusivelyElite||!candidate.IsAvailable())continue;
                    if(!(candidate.GetSpawnCard()is CharacterSpawnCard spawn)||!spawn||!spawn.prefab)continue;
                    var master=spawn.prefab.GetComponent<CharacterMaster>();
                    if(!master||!master.bodyPrefab||!master.bodyPrefab.GetComponent<DeathRewards>())continue;
                    // The weight is the card's share of its category. With category weight 2 and
                    // cards weighing 1 and 3, total is 4 and the cards get 0.5 and 1.5.
                    candidates.Add((candidate,spawn,category.selectionWeight*candidate.selectionWeight/total));
                }
            }
            if(candidates.Count==0)
            {Stop("no eligible Champions-tier card in the active stage pool; no substitute spawned");return;}
            // The roll is scaled to the candidates' weight sum. With weights 0.5 and 1.5 and a
            // roll of 1.2, the first step leaves 0.7 and the second gives -0.8, so the second card
            // is picked. The last candidate is the default in case rounding keeps the roll from
            // going below zero.
            float roll=rng.nextNormalizedFloat*candidates.Sum(candidate=>candidate.weight);
            var selected=candidates[candidates.Count-1];
            foreach(var candidate in candidates){roll-=candidate.weight;if(roll<0){selected=candidate;break;}}
            card=selected.card;spawnCard=selected.spawn;
        }

        /// <summary>
        /// Returns the elite, or null, with the reward value multiplier; a non-elite always gets 1.
        /// </summary>
        private (EliteDef elite,float value) SelectElite()
        {
            var choice=SpawningRules.RollElite(Run.instance.GetRunStopwatch(),Run.instance.loopClearCount,
                eliteRoll,tierRoll);
            if(choice==OpeningElite.None)return (null,1);
            if(spawnCard.noElites)
            {if(!fallbackLogged){fallbackLogged=true;log.LogWarning("E1: selected champion forbids elites; spawning non-elite.");}return (null,1);}
            var tier1=new List<(EliteDef elite,float value)>();
            var tier2=new List<(EliteDef elite,float value)>();
            foreach(var tier in (CombatDirector.EliteTierDef[])eliteTiers.GetValue(null)??Array.Empty<CombatDirector.EliteTierDef>())
            {
                if (tier == null || tier.eliteTypes == null || !tier.CanSelect(spawnCard.eliteRules)) continue;
                // A tier that contains the Poison or Haunted elite feeds the Tier2 pool; any other
                // tier costing more than the base multiplier is skipped.
                bool ordeal = tier.eliteTypes.Contains(RoR2Content.Elites.Poison) || tier.eliteTypes.Contains(RoR2Content.Elites.Haunted);
                if (!ordeal && tier.costMultiplier > CombatDirector.baseEliteCostMultiplier) continue;
                foreach (var elite in tier.eliteTypes)
                    if (elite && elite.IsAvailable() && elite.eliteEquipmentDef)
                        (ordeal ? tier2 : tier1).Add((elite, tier.costMultiplier));
            }
            var selected = choice == OpeningElite.Tier2 ? tier2 : tier1;
            // Tier2 falls back to the regular pool, and an empty regular pool falls back to a
            // non-elite champion with multiplier 1.
            if (selected.Count == 0 && choice==OpeningElite.Tier2) selected = tier1;
            if (choice==OpeningElite.Tier2&&tier2.Count==0||selected.Count==0)
            {if(!fallbackLogged){fallbackLogged=true;log.LogWarning("E1: eligible elite pool unavailable; fallback is Tier 2 → regular → non-elite.");}}
            return selected.Count>0?selected[rng.RangeInt(0,selected.Count)]:(null,1);
        }

        private void Spawn(DirectorSpawnRequest request,SpawnPositionResult position)
        {
            // The first monster-team CombatDirector supplies the exp and gold coefficients that
            // Configure uses.
            var reference=DirectorCore.instance.GetComponents<CombatDirector>().FirstOrDefault(director=>
                director.teamIndex==TeamIndex.Monster);
            if(!reference) { Stop("no ordinary stage director to establish native reward coefficients"); return; }
            // The gate is entered only after the reference check passes; finally always calls End
            // with whether any master came into being.
            if(!gate.TryBegin())return;
            var (elite,value)=SelectElite();
            request.placementRule=new DirectorPlacementRule{placementMode=(DirectorPlacementRule.PlacementMode)6,
                position=position.position,rotation=position.rotation,IgnoreSwarmsArtifact=true};
            CharacterMaster created=null;GameObject createdObject=null;
            bool anyMaster=false,configured=false;
            // The spawn is configured inside the server callback, before TrySpawnObject returns,
            // so the champion never exists with default rewards.
            request.onSpawnedServer=result =>
            {
                if(!result.success)return;anyMaster=true;createdObject=result.spawnedInstance;
                created=result.spawnedInstance.GetComponent<CharacterMaster>();
                if(created==null)throw new InvalidOperationException("Spawned champion has no master.");
                Configure(created,elite,value,reference);champions.Add(created);configured=true;
            };
            try
            {
                var spawned=DirectorCore.instance.TrySpawnObject(request);anyMaster|=spawned!=null;
                if(!spawned)return;
                // A spawn that returns without completing configuration is treated as a failure,
                // so it is cleaned up like one.
                if(!configured)throw new InvalidOperationException("Champion setup callback did not complete.");
                log.LogInfo($"E1: one {spawnCard.name}, elite={(elite?elite.name:"none")}, native reward value multiplier={value:0.##}; no director credits spent. Final enemy gold is truncated to 20%.");
            }
            catch
            {
                // Destroys the body and master objects and takes the master off the gold list,
                // then rethrows so Tick's catch stops the feature for this stage.
                if(created!=null)
                {
                    champions.Remove(created);
                    var body=created.GetBodyObject();
                    if(body)NetworkServer.Destroy(body);
                }
                if(createdObject)NetworkServer.Destroy(createdObject);
                throw;
            }
            finally{gate.End(anyMaster);}
        }

        /// <summary>
        /// Throws if the body or its DeathRewards is missing; the exception moves through the spawn
        /// callback into Spawn's cleanup.
        /// </summary>
        private void Configure(CharacterMaster master,EliteDef elite,float valueMultiplier,CombatDirector reference)
        {
            var body=master.GetBody()
                ?? throw new InvalidOperationException("Champion body did not initialize.");
            var rewards=body.GetComponent<DeathRewards>()
                ?? throw new InvalidOperationException("Champion has no native death rewards.");
            body.cost=spawnCard.directorCreditCost*valueMultiplier;
            if(elite)
            {
                var location=master.inventory.activeEquipmentLocation;
                master.inventory.SetEquipmentIndex(elite.eliteEquipmentDef.equipmentIndex,ref location);
                // The item stacks come from the elite coefficients: a health coefficient of 4
                // gives round(3×10) = 30 BoostHp.
                master.inventory.GiveItemPermanent(RoR2Content.Items.BoostHp,Mathf.RoundToInt((elite.healthBoostCoefficient-1)*10));
                master.inventory.GiveItemPermanent(RoR2Content.Items.BoostDamage,Mathf.RoundToInt((elite.damageBoostCoefficient-1)*10));
            }
            // Example: a cost of 600, a multiplier of 1 and an exp coefficient of 0.2 give
            // baseReward 120. That makes spawnValue 120 and multiplies exp by the run's
            // compensated difficulty; gold also uses the gold coefficient and a factor of 2.
            float baseReward=spawnCard.directorCreditCost*valueMultiplier*reference.expRewardCoefficient;
            rewards.spawnValue=(int)Mathf.Max(1,baseReward);
            // When baseReward is effectively zero, the exp and gold rewards are 0; otherwise each
            // is at least 1.
            rewards.expReward=baseReward>Mathf.Epsilon?
                (uint)Mathf.Max(1,baseReward*Run.instance.compensatedDifficultyCoefficient):0;
            rewards.goldReward=baseReward>Mathf.Epsilon?
                (uint)Mathf.Max(1,baseReward*reference.goldRewardCoefficient*2*Run.instance.compensatedDifficultyCoefficient):0;
        }

        /// <summary>
        /// Stopping the gate also ends all later Tick attempts on this stage.
        /// </summary>
        private void Stop(string reason){gate.Stop();log.LogWarning($"E1 opening champion skipped: {reason}. Selected normal starting health is retained; no substitute or late duplicate will spawn.");}
        /// <summary>
        /// A new gate is made each stage, so one stage's finished attempt never blocks the next.
        /// </summary>
        internal void ResetStage(){stage=null;card=null;spawnCard=null;rng=null;champions.Clear();gate=new OpeningAttemptGate();elapsed=retry=0;entryCaptured=fallbackLogged=false;}
        private string Description(On.RoR2.Language.orig_GetLocalizedStringByToken orig,Language self,string token)
        {
            string text=orig(self,token);return Ready&&descriptionSettings()?.OpeningChampion==true&&
                Regex.IsMatch(token,@"^ECLIPSE_[1-8]_DESCRIPTION$")?
                EclipseDescriptionText.ReplaceLine(text,1,EclipseDescriptionText.Level1):text;
        }
        public void Dispose()
        {
            // Removes the description hook without a flag because it is added last in Enable.
            On.RoR2.Language.GetLocalizedStringByToken-=Description;
            if(healthAttached)IL.RoR2.CharacterMaster.OnBodyStart-=Health;
            if(goldAttached)IL.RoR2.DeathRewards.OnKilledServer-=Gold;
            Ready=false;healthAttached=goldAttached=false;ResetStage();
        }
    }

    internal static class SpawningPatchPatterns
    {
        internal static int HealthMultiplier(IReadOnlyList<Instruction> code)
        {
            // The scan stops 8 before the end, so every checked index from i to i+8 is in range.
            var matches=Enumerable.Range(0,Math.Max(0,code.Count-8)).Where(i=>
                code[i].Operand is MethodReference difficulty&&difficulty.DeclaringType.FullName=="RoR2.Run"&&
                difficulty.Name=="get_selectedDifficulty"&&code[i+1].OpCode==OpCodes.Ldc_I4_3&&
                (code[i+2].OpCode==OpCodes.Blt_S||code[i+2].OpCode==OpCodes.Blt)&&
                code[i+5].Operand is MethodReference full&&full.Name=="get_fullHealth"&&
                code[i+6].OpCode==OpCodes.Ldc_R4&&(float)code[i+6].Operand==.5f&&
                code[i+7].OpCode==OpCodes.Mul&&code[i+8].Operand is MethodReference setter&&
                setter.Name=="set_Networkhealth").ToArray();
            // Needing exactly one match means changed IL fails the hook instead of patching the
            // wrong place.
            if(matches.Length!=1)throw new InvalidOperationException("E1 starting-health pattern expected once; found "+matches.Length);
            return matches[0]+6;
        }
        internal static int GoldAmount(IReadOnlyList<Instruction> code)
        {
            // Starts at 2, so the checks at i-1 and i-2 stay in range. The match needs a
            // three-parameter GiveTeamMoney with a uint second parameter, an ldc.i4.0 just before
            // the call and a local load before that.
            var matches=Enumerable.Range(2,Math.Max(0,code.Count-2)).Where(i=>
                code[i].Operand is MethodReference giveMoney&&giveMoney.DeclaringType.FullName=="RoR2.TeamManager"&&
                giveMoney.Name=="GiveTeamMoney"&&giveMoney.Parameters.Count==3&&
                giveMoney.Parameters[1].ParameterType.FullName=="System.UInt32"&&
                code[i-1].OpCode==OpCodes.Ldc_I4_0&&code[i-2].OpCode.Code.ToString().StartsWith("Ldloc",StringComparison.Ordinal)).ToArray();
            if(matches.Length!=1)throw new InvalidOperationException("E1 final enemy-payout pattern expected once; found "+matches.Length);
            return matches[0]-1;
        }
    }
}
