// Stand-in for the game's RoR2 assembly (health, damage, death rewards), used only to build and run this repo here.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
	public class HealthComponent : NetworkBehaviour
	{
		public float health;
		public EquipmentIndex currentEquipmentIndex = EquipmentIndex.None;
		/// <summary>Chance in percent that an equipment-driven heal is critical (doubled).</summary>
		public float critHealChance;
		public bool lastHealRepeated; public float lastHealBaseline;
		public CharacterBody body => GetComponent<CharacterBody>();
		public bool alive => health > 0f;
		public float fullHealth => body ? body.maxHealth : 100f;
		public float fullCombinedHealth => fullHealth;
		public float Networkhealth { get => health; set => health = value; }

		/// <summary>
		/// Native heal: nothing when dead or under HealingDisabled, halved at Eclipse 5+, Corpsebloom
		/// multiplies a non-regen heal by 1 + stacks once per proc chain, a critical heal doubles.
		/// Returns the health actually gained.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true)
		{
			float baseline = amount;
			bool crit = false;
			if (currentEquipmentIndex != EquipmentIndex.None && critHealChance >= 100f) crit = true;
			if (!alive || amount <= 0f) return 0f;
			if (body.HasBuff(RoR2Content.Buffs.HealingDisabled)) return 0f;
			bool repeated = false;
			if (Run.instance && Run.instance.selectedDifficulty >= DifficultyIndex.Eclipse5) amount /= 2f;
			if (nonRegen && body.inventory && body.inventory.GetItemCountEffective(RoR2Content.Items.RepeatHeal) > 0 && !procChainMask.HasProc(ProcType.RepeatHeal))
			{
				procChainMask.AddProc(ProcType.RepeatHeal);
				amount *= 1 + body.inventory.GetItemCountEffective(RoR2Content.Items.RepeatHeal);
				repeated = true;
			}
			if (crit) amount *= 2f;
			float before = health;
			Networkhealth = Mathf.Min(health + amount, fullHealth);
			lastHealRepeated = repeated; lastHealBaseline = baseline;
			return health - before;
		}

		public void TakeDamage(DamageInfo damageInfo) => TakeDamageProcess(damageInfo);

		/// <summary>
		/// Native damage: at Eclipse 8 a player's hit adds damage / full combined health × 100 × 0.4
		/// permanent curse stacks; health drops and a lethal hit kills and pays death rewards.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void TakeDamageProcess(DamageInfo damageInfo)
		{
			if (!alive) return;
			float damage = damageInfo.damage;
			if (damage > 0f && Run.instance is EclipseRun && Run.instance.selectedDifficulty >= DifficultyIndex.Eclipse8 && body.teamComponent.teamIndex == TeamIndex.Player)
			{
				float curse = damage / fullCombinedHealth * 100f * 0.4f;
				int stacks = Mathf.FloorToInt(curse);
				for (int i = 0; i < stacks; i++) body.AddBuff(RoR2Content.Buffs.PermanentCurse);
			}
			Networkhealth = health - damage;
			if (alive) return;
			Die(false);
			DeathRewards rewards = GetComponent<DeathRewards>();
			if (rewards && NetworkServer.active) rewards.OnKilledServer(new DamageReport(damageInfo, this));
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Die(bool forceHealthZero = true) { if (forceHealthZero) Networkhealth = 0f; }

		/// <summary>Brings a dead body back with one native heal to full.</summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void ReviveCharacterInvisibly() { Networkhealth = 1f; Heal(fullHealth, default(ProcChainMask), true); }
	}

	public class DeathRewards : MonoBehaviour
	{
		public uint goldReward, expReward; public int spawnValue;
		/// <summary>The killer's team gets the gold, 0.8 of it at Eclipse 6+.</summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void OnKilledServer(DamageReport damageReport)
		{
			uint gold = goldReward;
			if (Run.instance && Run.instance.selectedDifficulty >= DifficultyIndex.Eclipse6)
				gold = (uint)(gold * 0.8f);
			TeamManager.GiveTeamMoney(damageReport.attackerTeamIndex, gold, false);
		}
	}
}
