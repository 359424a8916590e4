/*
 * Sends the server's frozen run settings, plus per-stage ids and moon and Bazaar state, to clients
 * as one R2API network message. Serialize and Deserialize must write and read the fields in
 * exactly the same order and types. A version byte goes first, so a client with a different
 * Protocol stops reading at once. On a client, OnReceived passes the message to the static
 * Receiver, which checks MatchesRun before adopting it.
 */
using R2API.Networking.Interfaces;
using UnityEngine;
using UnityEngine.Networking;

namespace DalsaNia;

public sealed class PhaseMessage : INetMessage, ISerializableObject
{
	/// <summary>
	/// Change this whenever the wire layout changes, because Deserialize and OnReceived drop any
	/// message whose leading byte differs.
	/// </summary>
	public const byte Protocol = 7;
	public byte Version;
	public uint RunId;
	public uint StageId;
	public uint TeleporterId;
	public ulong Seed;
	public bool StageWideActive;
	public uint BazaarRefresherId;
	public uint MoonControllerId;
	public bool MoonBoardingActive;
	public int MoonAboard;
	public int MoonLiving;
	public int MoonPending;
	/// <summary>
	/// Starts as an empty array rather than null because Serialize reads its Length and Copy clones
	/// it.
	/// </summary>
	public uint[] BazaarUsedUserIds = System.Array.Empty<uint>();
	public PhaseSettings Settings = new PhaseSettings(false, false, false, true, false,
		IncomeStagePolicy.VerifiedOrdinaryStages, 0);
	/// <summary>
	/// The plugin sets this on load and clears it on unload; while it is null, received messages go
	/// nowhere.
	/// </summary>
	internal static System.Action<PhaseMessage> Receiver { get; set; }

	/// <summary>
	/// A run id of zero never matches, so a caller without a live run cannot accept a message even
	/// when both ids are zero.
	/// </summary>
	public bool MatchesRun(uint runId, ulong seed) { return Version == Protocol && runId != 0 && RunId == runId && Seed == seed; }
	public bool MatchesStage(uint stageId, uint teleporterId)
	{
		// Stage-wide state counts only while StageWideActive is set, and the sender sets that only
		// for a nonzero teleporter id.
		return stageId != 0 && teleporterId != 0 && StageId == stageId && TeleporterId == teleporterId && StageWideActive;
	}

	public PhaseMessage Copy()
	{
		return new PhaseMessage { Version = Version, RunId = RunId, StageId = StageId, Seed = Seed,
			TeleporterId = TeleporterId, StageWideActive = StageWideActive, Settings = Settings,
			MoonControllerId = MoonControllerId, MoonBoardingActive = MoonBoardingActive,
			MoonAboard = MoonAboard, MoonLiving = MoonLiving, MoonPending = MoonPending,
			BazaarRefresherId = BazaarRefresherId, BazaarUsedUserIds = (uint[])BazaarUsedUserIds.Clone() };
	}

	public void Serialize(NetworkWriter writer)
	{
		writer.Write(Version); writer.Write(RunId); writer.Write(Seed); writer.Write(StageId); writer.Write(TeleporterId);
		// Settings go out one value at a time in constructor order, and IncomeStages is sent as a
		// single byte.
		writer.Write(StageWideActive); writer.Write(Settings.Income); writer.Write(Settings.Scanner); writer.Write(Settings.StageWide);
		writer.Write(Settings.E2Enabled); writer.Write(Settings.E2Replacement); writer.Write((byte)Settings.IncomeStages);
		writer.Write(Settings.ScanWindow); writer.Write(Settings.BazaarRefresh); writer.Write(Settings.Heresy);
		writer.Write(Settings.HeresyProbability); writer.Write(Settings.Ambry); writer.Write(Settings.AmbryMultiplier);
		writer.Write(Settings.OpeningChampion); writer.Write(Settings.AbilityCurseExemption); writer.Write(Settings.HealingOverTime);
		writer.Write(Settings.HealingRate); writer.Write(Settings.EnemyGoldGrowth); writer.Write(Settings.EnemyGoldExponent);
		writer.Write(Settings.ShipBoarding); writer.Write(Settings.MoonPortal); writer.Write(Settings.SimulacrumFog);
		writer.Write(Settings.BoardingDebounce); writer.Write(Settings.FogInitial); writer.Write(Settings.FogGrowth); writer.Write(Settings.FogCap);
		writer.Write(MoonControllerId); writer.Write(MoonBoardingActive); writer.Write(MoonAboard); writer.Write(MoonLiving); writer.Write(MoonPending);
		writer.Write(BazaarRefresherId); writer.Write(BazaarUsedUserIds.Length);
		foreach (uint id in BazaarUsedUserIds) writer.Write(id);
	}
	public void Deserialize(NetworkReader reader)
	{
		Version = reader.ReadByte();
		// On a version mismatch every other field stays at its default and reading stops, so the
		// rest of the payload is never parsed with the wrong layout.
		if (Version != Protocol) return;
		RunId = reader.ReadUInt32(); Seed = reader.ReadUInt64(); StageId = reader.ReadUInt32(); TeleporterId = reader.ReadUInt32();
		StageWideActive = reader.ReadBoolean();
		bool income = reader.ReadBoolean(), scanner = reader.ReadBoolean(), stage = reader.ReadBoolean();
		bool e2Enabled = reader.ReadBoolean(), e2Replacement = reader.ReadBoolean();
		IncomeStagePolicy incomeStages = (IncomeStagePolicy)reader.ReadByte();
		float window = reader.ReadSingle();
		// The nested ReadX calls work because C# evaluates arguments left to right, which lines
		// them up with both the constructor parameters and the order Serialize wrote them.
		Settings = new PhaseSettings(income, scanner, stage, e2Enabled, e2Replacement, incomeStages, window,
			reader.ReadBoolean(), reader.ReadBoolean(), reader.ReadSingle(), reader.ReadBoolean(),
			reader.ReadSingle(),
			reader.ReadBoolean(), reader.ReadBoolean(), reader.ReadBoolean(),
			reader.ReadSingle(), reader.ReadBoolean(), reader.ReadSingle(),
			new RemainingSettings(reader.ReadBoolean(), reader.ReadBoolean(), reader.ReadBoolean(),
				reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()));
		// Negative counts from the wire are raised to zero.
		MoonControllerId = reader.ReadUInt32(); MoonBoardingActive = reader.ReadBoolean(); MoonAboard = System.Math.Max(0, reader.ReadInt32());
		MoonLiving = System.Math.Max(0, reader.ReadInt32()); MoonPending = System.Math.Max(0, reader.ReadInt32());
		BazaarRefresherId = reader.ReadUInt32();
		int count = reader.ReadInt32();
		// Checks the length before allocating: a negative count or one above 256 throws instead of
		// creating the array.
		if (count < 0 || count > 256) throw new System.InvalidOperationException("Invalid Bazaar player count.");
		BazaarUsedUserIds = new uint[count];
		for (int i = 0; i < count; i++) BazaarUsedUserIds[i] = reader.ReadUInt32();
	}
	/// <summary>
	/// Only pure clients forward the message; a host, where NetworkServer.active is true, keeps its
	/// own settings.
	/// </summary>
	public void OnReceived() { if (!NetworkServer.active && Version == Protocol) Receiver?.Invoke(this); }
}
