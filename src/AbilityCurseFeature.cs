/*
 * Exempts some survivor self-damage from the Eclipse 8 permanent-damage curse by rewriting game
 * code. Enable patches each StateSources method and the Sojourn vehicle tick so that their damage
 * call goes through Deal. Deal marks the DamageInfo with its victim while TakeDamage runs. A patch
 * on HealthComponent.TakeDamageProcess passes the curse coefficient through Exempt, which zeroes
 * it for marked self-hits and for a Captain hit by its own airstrike projectile. A localization
 * hook rewrites the Eclipse 8 description.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using EntityStates;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace DalsaNia
{
	internal sealed class AbilityCurseFeature : IDisposable
	{
		/// <summary>
		/// Each entry is a type full name and a method name, split on '|'. Types whose name
		/// contains VoidSurvivor are credited to VoidSurvivorBody, and all others to TreebotBody.
		/// </summary>
		internal static readonly string[] StateSources = { "EntityStates.FireFlower2|OnEnter","EntityStates.Treebot.Proliferation|OnEnter",
			"EntityStates.Treebot.Weapon.AimFlower|OnProjectileFiredLocal","EntityStates.Treebot.Weapon.AimMortar2|OnProjectileFiredLocal",
			"EntityStates.Treebot.Weapon.FireMortar2|OnEnter","EntityStates.Treebot.Weapon.FireSonicBoom|OnEnter",
			"EntityStates.Treebot.Weapon.FirePlantSonicBoom|OnEnter","EntityStates.VoidSurvivor.Weapon.CrushBase|OnEnter",
			"EntityStates.VoidSurvivor.Weapon.Suppress|FixedUpdate" };
		private readonly Func<PhaseSettings> settings, descriptionSettings; private readonly ManualLogSource log;
		internal bool Ready { get; private set; }
		private readonly List<ILHook> hooks = new List<ILHook>();
		/// <summary>
		/// Entries exist only while Deal's TakeDamage call runs, which lets Exempt recognise the
		/// hit from inside the curse patch.
		/// </summary>
		private readonly Dictionary<DamageInfo,HealthComponent> classified = new Dictionary<DamageInfo,HealthComponent>();
		private FieldInfo passenger; private bool curseAttached;
		/// <summary>
		/// Applies only on the server, in an Eclipse run, at Eclipse 8 or higher.
		/// </summary>
		private bool Active { get { var config=settings(); return Ready && config!=null && config.AbilityCurseExemption && NetworkServer.active
			&& Run.instance is EclipseRun && Run.instance.selectedDifficulty>=DifficultyIndex.Eclipse8; } }
		internal AbilityCurseFeature(Func<PhaseSettings> settings,Func<PhaseSettings> descriptionSettings,ManualLogSource log)
		{ this.settings=settings; this.descriptionSettings=descriptionSettings; this.log=log; }
		/// <summary>
		/// Any failure undoes the work already done through Dispose and leaves Ready false. Active
		/// then stays false and the game keeps its native curse.
		/// </summary>
		internal void Enable()
		{
			try {
				foreach(string source in StateSources) { string[] parts=source.Split('|'); Type state=typeof(Run).Assembly.GetType(parts[0],true);
					if(!typeof(EntityState).IsAssignableFrom(state)) throw new InvalidOperationException("Ability source is no longer a state.");
					hooks.Add(new ILHook(Method(state,parts[1]),delegate(ILContext il){ReplaceDamage(il,false);})); }
				passenger=typeof(SojournVehicleBase).GetField("characterBody",BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public)
					?? throw new MissingFieldException("SojournVehicleBase.characterBody");
				if(passenger.FieldType!=typeof(CharacterBody)) throw new InvalidOperationException("Sojourn passenger field changed.");
				hooks.Add(new ILHook(Method(typeof(SojournVehicle),"OnFixedUpdateForTenthSecond"),delegate(ILContext il){ReplaceDamage(il,true);}));
				IL.RoR2.HealthComponent.TakeDamageProcess+=Curse; curseAttached=true;
				On.RoR2.Language.GetLocalizedStringByToken+=Description; Ready=true;
			} catch(Exception e) { IL.RoR2.HealthComponent.TakeDamageProcess-=Curse; Dispose();
				log.LogError("E8 ability exemption unavailable; native persistent damage retained: "+e); }
		}
		private static MethodInfo Method(Type type,string name)
		{ return type.GetMethod(name,BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.DeclaredOnly)
				?? throw new MissingMethodException(type.FullName,name); }
		/// <summary>
		/// Nops the instruction found by HealingEconomyPatterns.DamageCall and inserts this plus a
		/// delegate after it. The victim and DamageInfo that the removed call would have consumed
		/// become the delegate's first two arguments.
		/// </summary>
		private void ReplaceDamage(ILContext il,bool vehicle)
		{ int index=HealingEconomyPatterns.DamageCall(il.Body.Instructions.ToArray()); ILCursor c=new ILCursor(il){Index=index};
			il.Body.Instructions[index].OpCode=OpCodes.Nop; il.Body.Instructions[index].Operand=null;
			c.Index=index+1; c.Emit(OpCodes.Ldarg_0);
			// The vehicle credits the passenger body read through the reflected field, which is
			// expected to be a Seeker. States credit the CharacterBody on their outer object.
			if(vehicle) c.EmitDelegate<Action<HealthComponent,DamageInfo,SojournVehicle>>(delegate(HealthComponent victim,DamageInfo info,SojournVehicle source){
				Deal(victim,info,(CharacterBody)passenger.GetValue(source),"SeekerBody");});
			else c.EmitDelegate<Action<HealthComponent,DamageInfo,EntityState>>(delegate(HealthComponent victim,DamageInfo info,EntityState source){
				Deal(victim,info,source.outer.GetComponent<CharacterBody>(),source.GetType().FullName.Contains("VoidSurvivor")?"VoidSurvivorBody":"TreebotBody");});
		}
		/// <summary>
		/// Falls back to a plain TakeDamage unless the feature is active and the living source body
		/// is the victim and has the expected body index. Otherwise the hit is marked for the call,
		/// and finally restores any earlier mark for the same DamageInfo even if TakeDamage throws.
		/// </summary>
		private void Deal(HealthComponent victim,DamageInfo info,CharacterBody source,string bodyName)
		{ if(!Active || source==null || !source || source.healthComponent!=victim || source.bodyIndex!=BodyCatalog.FindBodyIndex(bodyName)) {victim.TakeDamage(info); return;}
			bool had=classified.TryGetValue(info,out HealthComponent previous); classified[info]=victim;
			try { victim.TakeDamage(info); } finally { if(had) classified[info]=previous; else classified.Remove(info); } }
		/// <summary>
		/// Only living player-team victims qualify. They qualify for a hit marked for this same
		/// victim, or for a Captain hit by its own Utility-sourced CaptainAirstrikeAltProjectile.
		/// An unknown projectile index gives false.
		/// </summary>
		private bool Exempt(HealthComponent victim,DamageInfo info)
		{ if(!Active || !victim.body || victim.body.teamComponent.teamIndex!=TeamIndex.Player) return false;
			if(classified.TryGetValue(info,out HealthComponent charged) && charged==victim) return true;
			if(victim.body.bodyIndex!=BodyCatalog.FindBodyIndex("CaptainBody") || info.attacker!=victim.gameObject || !info.inflictor || info.damageType.damageSource!=DamageSource.Utility) return false;
			ProjectileController p=info.inflictor.GetComponent<ProjectileController>();
			if(!p || p.owner!=victim.gameObject) return false;
			int airstrike=ProjectileCatalog.FindProjectileIndex("CaptainAirstrikeAltProjectile"); return airstrike>=0 && p.catalogIndex==airstrike; }
		/// <summary>
		/// After the instruction found by HealingEconomyPatterns.CurseCoefficient, this and the
		/// DamageInfo are loaded. The coefficient already on the stack then becomes 0 for exempt
		/// hits and is passed through unchanged otherwise.
		/// </summary>
		private void Curse(ILContext il)
		{ int index=HealingEconomyPatterns.CurseCoefficient(il.Body.Instructions.ToArray()); ILCursor c=new ILCursor(il){Index=index+1};
			c.Emit(OpCodes.Ldarg_0); c.Emit(OpCodes.Ldarg_1);
			c.EmitDelegate<Func<float,HealthComponent,DamageInfo,float>>(delegate(float factor,HealthComponent victim,DamageInfo info){return Exempt(victim,info)?0f:factor;}); }
		/// <summary>
		/// Checks descriptionSettings and Ready, but not server or difficulty. The lazy match
		/// replaces the text from the (8) label up to the first &lt;/style&gt;, and $1 keeps the
		/// label.
		/// </summary>
		private string Description(On.RoR2.Language.orig_GetLocalizedStringByToken orig,Language self,string token)
		{ string result=orig(self,token); PhaseSettings config=descriptionSettings();
			if(!Ready || token!="ECLIPSE_8_DESCRIPTION" || config==null || !config.AbilityCurseExemption) return result;
			return Regex.Replace(result,@"(<mspace=[^>]+>\(8\)</mspace>).*?</style>","$1 Permanent damage; survivor ability self-damage adds no curse</style>");
		}
		internal void Reset() { classified.Clear(); }
		/// <summary>
		/// Clears Ready and curseAttached so that a later Enable starts from an empty hook list and
		/// map.
		/// </summary>
		public void Dispose()
		{ On.RoR2.Language.GetLocalizedStringByToken-=Description; if(curseAttached) IL.RoR2.HealthComponent.TakeDamageProcess-=Curse;
			foreach(ILHook hook in hooks) hook.Dispose(); hooks.Clear(); Ready=false; curseAttached=false; Reset(); }
	}
}
