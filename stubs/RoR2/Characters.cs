// Stand-in for the game's RoR2 assembly (characters, health, teams, items), used only to build and run this repo here.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
	public enum TeamIndex : sbyte { None = -1, Neutral, Player, Monster, Lunar, Void, Count }
	public enum BodyIndex { None = -1 }
	public enum ItemIndex { None = -1 }
	public enum EquipmentIndex { None = -1 }
	public enum BuffIndex { None = -1 }
	public enum ProcType { RepeatHeal, Count }
	public enum DamageSource { NoneSpecified, Primary, Secondary, Utility, Special, Equipment }

	public struct TeamMask
	{
		public int a;
		public bool HasTeam(TeamIndex team) => team >= 0 && (a & (1 << (int)team)) != 0;
		public void AddTeam(TeamIndex team) { if (team >= 0) a |= 1 << (int)team; }
		public void RemoveTeam(TeamIndex team) { if (team >= 0) a &= ~(1 << (int)team); }
		/// <summary>Every team except the given one and Neutral.</summary>
		public static TeamMask GetEnemyTeams(TeamIndex team) { var mask = new TeamMask(); for (var t = TeamIndex.Neutral; t < TeamIndex.Count; t++) if (t != team && t != TeamIndex.Neutral) mask.AddTeam(t); return mask; }
	}

	public class TeamComponent : MonoBehaviour { public TeamIndex teamIndex; }

	public static class TeamManager
	{
		/// <summary>Splits the money between the team's player masters, rounding up.</summary>
		public static void GiveTeamMoney(TeamIndex teamIndex, uint money, bool enemyGold)
		{
			var members = new List<CharacterMaster>();
			foreach (var user in NetworkUser.readOnlyInstancesList) if (user && user.master && user.master.teamIndex == teamIndex) members.Add(user.master);
			if (members.Count == 0) return;
			uint share = (uint)Mathf.CeilToInt(money / (float)members.Count);
			foreach (var master in members) master.GiveMoney(share, enemyGold);
		}
	}

	public class ItemDef : UnityEngine.Object { public ItemIndex itemIndex; public string descriptionToken; }
	public class BuffDef : UnityEngine.Object { public BuffIndex buffIndex; }
	public class EquipmentDef : UnityEngine.Object { public EquipmentIndex equipmentIndex; }
	public class EliteDef : UnityEngine.Object
	{
		public EquipmentDef eliteEquipmentDef; public float healthBoostCoefficient = 1, damageBoostCoefficient = 1; public bool available = true;
		public bool IsAvailable() => available;
	}

	/// <summary>Named items, buffs and elites register themselves in the catalogs as they are made.</summary>
	public static class ItemCatalog
	{
		public static readonly List<ItemDef> items = new List<ItemDef>();
		public static ItemDef Make(string name) { var def = new ItemDef { name = name, itemIndex = (ItemIndex)items.Count, descriptionToken = "ITEM_" + name.ToUpperInvariant() + "_DESC" }; items.Add(def); return def; }
		public static ItemIndex FindItemIndex(string name) { foreach (var item in items) if (item.name == name) return item.itemIndex; return ItemIndex.None; }
	}
	public static class RoR2Content
	{
		public static class Items
		{
			public static ItemDef FocusConvergence = ItemCatalog.Make("FocusConvergence"), RepeatHeal = ItemCatalog.Make("RepeatHeal"),
				BoostHp = ItemCatalog.Make("BoostHp"), BoostDamage = ItemCatalog.Make("BoostDamage");
		}
		public static class Buffs { public static BuffDef HealingDisabled = new BuffDef { name = "HealingDisabled", buffIndex = 0 }, PermanentCurse = new BuffDef { name = "PermanentCurse", buffIndex = (BuffIndex)1 }; }
		public static class Elites
		{
			public static EliteDef Poison = new EliteDef { name = "Poison", eliteEquipmentDef = new EquipmentDef { name = "AffixPoison", equipmentIndex = (EquipmentIndex)10 }, healthBoostCoefficient = 6, damageBoostCoefficient = 3 },
				Haunted = new EliteDef { name = "Haunted", eliteEquipmentDef = new EquipmentDef { name = "AffixHaunted", equipmentIndex = (EquipmentIndex)11 }, healthBoostCoefficient = 6, damageBoostCoefficient = 3 },
				Fire = new EliteDef { name = "Fire", eliteEquipmentDef = new EquipmentDef { name = "AffixRed", equipmentIndex = (EquipmentIndex)12 }, healthBoostCoefficient = 4, damageBoostCoefficient = 2 };
		}
	}
	public static class DLC2Content { public static class Items { public static ItemDef OnLevelUpFreeUnlock = ItemCatalog.Make("OnLevelUpFreeUnlock"); } }

	public class Inventory : MonoBehaviour
	{
		readonly Dictionary<ItemDef, int> counts = new Dictionary<ItemDef, int>();
		public EquipmentIndex currentEquipmentIndex = EquipmentIndex.None;
		public int activeEquipmentLocation;
		public int GetItemCountEffective(ItemDef item) => item && counts.TryGetValue(item, out var n) ? n : 0;
		public void GiveItemPermanent(ItemDef item, int count = 1) { if (item && count > 0) counts[item] = GetItemCountEffective(item) + count; }
		public void SetEquipmentIndex(EquipmentIndex index, ref int location) { currentEquipmentIndex = index; location = activeEquipmentLocation; }
	}

	public struct ProcChainMask : IEquatable<ProcChainMask>
	{
		public uint mask;
		public bool HasProc(ProcType type) => (mask & (1u << (int)type)) != 0;
		public void AddProc(ProcType type) => mask |= 1u << (int)type;
		public bool Equals(ProcChainMask other) => mask == other.mask;
		public override bool Equals(object obj) => obj is ProcChainMask other && Equals(other);
		public override int GetHashCode() => (int)mask;
	}

	public struct DamageTypeCombo { public DamageSource damageSource; }

	public class DamageInfo
	{
		public float damage; public bool crit; public GameObject attacker, inflictor; public Vector3 position;
		public DamageTypeCombo damageType; public ProcChainMask procChainMask;
	}

	public class DamageReport
	{
		public DamageInfo damageInfo; public CharacterBody victimBody, attackerBody; public TeamIndex victimTeamIndex, attackerTeamIndex;
		public DamageReport(DamageInfo info, HealthComponent victim)
		{
			damageInfo = info; victimBody = victim.body; victimTeamIndex = victim.body && victim.body.teamComponent ? victim.body.teamComponent.teamIndex : TeamIndex.None;
			attackerBody = info.attacker ? info.attacker.GetComponent<CharacterBody>() : null;
			attackerTeamIndex = attackerBody && attackerBody.teamComponent ? attackerBody.teamComponent.teamIndex : TeamIndex.None;
		}
	}

	public static class BodyCatalog
	{
		public static readonly List<string> bodyNames = new List<string>();
		/// <summary>
		/// An unknown non-null name is appended and gets the next index, so this stub never returns
		/// BodyIndex.None for a non-null name, while the game's catalog returns BodyIndex.None for
		/// a name it does not know. Example: with an empty list, "Foo" gets index 0 and a second
		/// "Bar" gets index 1.
		/// </summary>
		public static BodyIndex FindBodyIndex(string name) { int i = bodyNames.IndexOf(name); if (i < 0 && name != null) { bodyNames.Add(name); i = bodyNames.Count - 1; } return (BodyIndex)i; }
	}

	public class CharacterMaster : NetworkBehaviour
	{
		public GameObject bodyPrefab, bodyInstanceObject;
		public uint money;
		public Inventory inventory;
		public TeamIndex teamIndex = TeamIndex.Monster;
		public bool extraLifePending, outOfLives;
		protected void Awake() { inventory = GetComponent<Inventory>() ?? gameObject.AddComponent<Inventory>(); }
		public CharacterBody GetBody() => bodyInstanceObject ? bodyInstanceObject.GetComponent<CharacterBody>() : null;
		public GameObject GetBodyObject() => bodyInstanceObject;
		public void GiveMoney(uint amount, bool enemyGold = false) { money += amount; }
		public bool IsExtraLifePendingServer() => extraLifePending;
		public bool IsDeadAndOutOfLivesServer() => outOfLives && !GetBody();
		/// <summary>Makes a body from bodyPrefab at the position, owned by this master.</summary>
		public CharacterBody SpawnBody(Vector3 position)
		{
			var obj = bodyPrefab ? UnityEngine.Object.Instantiate(bodyPrefab, position, Quaternion.identity) : new GameObject(name + "Body", typeof(CharacterBody));
			obj.transform.position = position;
			var body = obj.GetComponent<CharacterBody>(); body.master = this; body.inventory = inventory; if (body.teamComponent) body.teamComponent.teamIndex = teamIndex;
			bodyInstanceObject = obj; return body;
		}
		/// <summary>At Eclipse 1 and above a starting body begins at half of its full health.</summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void OnBodyStart(CharacterBody body)
		{
			HealthComponent health = body.healthComponent;
			if (Run.instance && Run.instance.selectedDifficulty >= DifficultyIndex.Eclipse1)
				health.Networkhealth = health.fullHealth * 0.5f;
			body.master = this;
		}
	}

	public class CharacterBody : NetworkBehaviour
	{
		public static IReadOnlyList<CharacterBody> readOnlyInstancesList => InstanceTracker.GetInstancesList<CharacterBody>();
		public static event Action<CharacterBody> onBodyStartGlobal;
		public CharacterMaster master;
		public Inventory inventory;
		public BodyIndex bodyIndex = BodyIndex.None;
		public bool isPlayerControlled, IsDrone;
		public float cost, baseMaxHealth = 100f;
		public readonly Dictionary<BuffDef, int> buffs = new Dictionary<BuffDef, int>();
		public TeamComponent teamComponent => GetComponent<TeamComponent>();
		public HealthComponent healthComponent => GetComponent<HealthComponent>();
		public Vector3 corePosition => transform.position;
		protected void Awake() { if (!GetComponent<TeamComponent>()) gameObject.AddComponent<TeamComponent>(); if (!GetComponent<HealthComponent>()) gameObject.AddComponent<HealthComponent>(); }
		protected void OnEnable() => InstanceTracker.Add(this);
		protected void OnDisable() => InstanceTracker.Remove(this);
		protected void Start()
		{
			var health = healthComponent; health.health = health.fullHealth;
			if (master) master.OnBodyStart(this);
			onBodyStartGlobal?.Invoke(this);
		}
		public bool HasBuff(BuffDef buff) => GetBuffCount(buff) > 0;
		public int GetBuffCount(BuffDef buff) => buff && buffs.TryGetValue(buff, out var n) ? n : 0;
		public void AddBuff(BuffDef buff) { if (buff) buffs[buff] = GetBuffCount(buff) + 1; }
		/// <summary>Each permanent curse stack lowers the maximum health: full = base / (1 + 0.01 × stacks).</summary>
		public float maxHealth => (baseMaxHealth + (inventory ? inventory.GetItemCountEffective(RoR2Content.Items.BoostHp) * 10f : 0f)) / (1f + 0.01f * GetBuffCount(RoR2Content.Buffs.PermanentCurse));
	}
}
