/*
 * Declares result codes for loot tables, sign-in, refunds, story sequences and store actions,
 * along with the player and store contracts that server-side store code works against. IPlayerData
 * exposes a player's currencies, progress, collections, decks, flags and timers. ISCrucibleContext
 * offers a narrower view of gold, level, inventory and messaging. IStoreActionHandler pairs a
 * Validate method with a Perform method that take identical parameters.
 * IStoreWeeklyChestDataAccessor exposes the weekly chest's emblems, timestamps and seed as one
 * unit.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using UnityEngine;
using UnityEngine.EventSystems;
using BrisaTec.Util;


namespace BrisaTec.Ccg
{
/// <summary>
/// Values are explicit and start at 0, so an unset LootTableResult, default(LootTableResult), reads
/// as Success.
/// </summary>
public enum LootTableResult : int
{
	Success = 0,
	NotUnique = 1,
	InternalError = 2,
}

public interface IPlayerData
{
	DBID AccountId { get; }
	string Name { get; }
	GameDifficulty Difficulty { get; }
	GUID Portrait { get; }

	int Level { get; set; }
	int Experience { get; set; }
	int Maat { get; set; }
	int Karma { get; set; }
	Ranking Ranking { get; set; }
	void OnUpdateRanking();

	int Gold { get; set; }
	int Premium { get; set; }
	int Emblems { get; set; }
	int Essence { get; set; }
	DBID CurrentDeck { get; }

	PlayerDataStatusFlags Flags { get; set; }
	HashSet<GUID> PlayerModifiers { get; }

	ulong WeeklyChestSeed { get; set; }
	DateTime WeeklyChestLastOpen { get; set; } // initial state zero; implies just needs to pay energy or gold
	DateTime WeeklyChestEnergyTimestamp { get; set; } // initial state zero; implies full

	SHints Hints { get; }
	DateTime LastBonusRefreshTime { get; set; }

	int PveBonusEarnedToday { get; set; }
	int PvpBonusEarnedToday { get; set; }
	int PersistentBonusEarnedToday { get; set; }
	int PersistentBonus { get; set; }
	int DailyWins { get; set; }

	Inventory Inventory { get; }
	GauntletState GauntletState { get; }
	ArenaState ArenaState { get; }
	MissionState MissionState { get; }
	ICardCollection Collection { get; }
	SStoreWeeklyChest StoreWeeklyChest { get; }
	IDeckList Decklist { get; }
	IDictionary<DBID, DbDeck> Decks { get; }
	SDailyMissionCollection DailyMissionCollection { get; }
	PlayStats PlayStats { get; }
	PlayerSurvey PlayerSurvey { get; }

	HashSet<GUID> UnlockedPlayerPortraits { get; }
	HashSet<GUID> UnlockedCardbacks { get; }

	MatchHistory MatchHistory { get; }
	Dictionary<GUID, DateTime> StoreSkuToLimitedOfferData { get; set; }

	Dictionary<int, UInt64> PuzzleProgress { get; set; }

	BrisaTec.Util.BitSet ClaimedLevelRewards { get; set; }
	BrisaTec.Util.BitSet ClaimedMaatRewards { get; set; }

	void UpdateCardCompletion();

	Dictionary<GUID, PlayerLoginNotificationData> PlayerLoginNotificationData { get; set; }
	PlayerActivityLog PlayerActivityLog { get; }

	Int64 GetArenaEnergy();
	Int64 ModifyArenaEnergy(GameSettings gameSettings, Int64 delta);
}

public interface ISCrucibleContext
{
	int Gold { get; set; }
	int Level { get; }
	Inventory Inventory { get; }
	void SendMessage(NetMessage message);
	IServerSettings IServerSettings { get; }
	IPlayerData IPlayerData { get; }
}

/// <summary>
/// Values are explicit and non-contiguous, with Success at 0 and NotSupported at -1. Any new member
/// needs its own explicit value, because automatic numbering would continue from the previous
/// member and could collide with an existing code.
/// </summary>
public enum LoginWithGoogleResultErrorCode : int
{
	Success = 0,
	CcgInternalError = 12601,
	InternalError = 8,
	SignInCancelled = 12501,
	SignInCurrentlyInProgress = 12502,
	SignInFailed = 12500,
	NetworkError = 7,
	Timeout = 15,
	NotSupported = -1
}

public enum RefundReason : int
{
	None = 0,
	PublisherRefund = 1,
	Chargeback = 2,
	IntegrationError = 3,
	Fraud = 4,
	TestPayment = 5,
	ExpiredInvoice = 6,
	PaymentSystemRefused = 7,
	PaymentSystemCanceled = 8,
	UserInitiatedRefund = 9,
	GameInitiatedRefund = 10,
	AccountReportedFraud = 11,
	FriendlyFraud = 12,

	// NOTE: Internally used to relate Purchase to a Refund.
	// Not tagged in JSON; see OnRefundOrder().
	PaymentSystemRefund = 100
}

public enum StorySequenceAction : int
{
	Start = 0,
	Skip = 1,
	Finish = 2,
}

public enum StoryTriggerEvent : int
{
	Intro = 0,
	OutroWin = 1,
	OutroLose = 2,
	/// <summary>
	/// Script0 through Script7 take the eight consecutive values 3 to 10, and Test follows at 11.
	/// </summary>
	Script0 = 3,
	Script1 = 4,
	Script2 = 5,
	Script3 = 6,
	Script4 = 7,
	Script5 = 8,
	Script6 = 9,
	Script7 = 10,
	Test = 11,
}

/// <summary>
/// As a struct with only these two fields, it gets value equality from ValueType.Equals, so two ids
/// with the same mission and trigger compare equal.
/// </summary>
public struct StorySequenceId
{
	public GUID Mission;
	public StoryTriggerEvent Trigger;
}

public enum NonCurrencyAsset : int
{
	Experience = 0,
	Maat = 1,
	RP = 2,
	MMR = 3,
	Portrait = 4,
	Cardback = 5,
	PlayerModifier = 6,
	Card = 7,
	Item = 8,
}

public enum StoreAction : int
{
	GrantPack = 0,
	GrantMythril = 1,
	WeeklyChest = 2,
	GrantLootTablePurchaseCap = 3,
	RedemptionCode = 4,
}

public interface IStoreActionHandler
{
	/// <summary>
	/// Both methods take exactly the same arguments. Because updateMessages is passed by ref, the
	/// callee may replace the caller's list as well as add to it.
	/// </summary>
	PurchaseResult Validate(
		IServerSettings serverSettings,
		IPlayerData playerData,
		StoreSkuData storeData,
		int count,
		bool isRefund,
		SRewardsController rewardsController,
		ref List<NetMessage> updateMessages);

	PurchaseResult Perform(
		IServerSettings serverSettings,
		IPlayerData playerData, 
		StoreSkuData storeData,
		int count,
		bool isRefund,
		SRewardsController rewardsController,
		ref List<NetMessage> updateMessages);
}

public interface IStoreWeeklyChestDataAccessor
{
	int Emblems { get; set; }
	DateTime LastOpen { get; set; }
	DateTime EnergyTimestamp { get; set; }
	ulong ChestSeed { get; set; }
	GameSettings GameSettings { get; }
}
}
