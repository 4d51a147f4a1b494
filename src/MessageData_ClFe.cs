/*
 * Declares the message classes for options, settings, surveys, story steps, profile, hints,
 * inventory, collection and decks, card making and unmaking, store purchases by several payment
 * routes, code redemption, pack and chest opening, ranked data and single-player starts. Every
 * class derives from NetMessage and gives the base constructor one EMessage kind. Most fix that
 * kind in a private parameterless constructor. Their public constructors either chain to it with
 * this() and then assign Token, or pass the token straight to the base. A request and its reply
 * usually share one kind, so the kind alone does not show which way a message travels.
 */
using System;
using System.Collections.Generic;
using BrisaTec;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Carries one named option with a 64-bit value. The two-argument constructor leaves Token at
	/// whatever the base sets. The three-argument one assigns Token after this() has fixed the
	/// SetOption kind.
	/// </summary>
	[Readable(MaxLen = 120)]
	public class SetOptionMessage : NetMessage
	{
		public string Option;
		public long Value;

		/// <summary>
		/// Private, so outside code can only build this message through the constructors below.
		/// Each of them chains here, so the SetOption kind is set in one place only.
		/// </summary>
		SetOptionMessage() : base(EMessage.SetOption) { }

		public SetOptionMessage(string option, long value) : this()
		{
			Option = option;
			Value = value;
		}

		public SetOptionMessage(ulong token, string option, long value) : this()
		{
			Token = token;
			Option = option;
			Value = value;
		}
	}

	[Readable(MaxLen = 4096)]
	public class SetUserSettingsMessage : NetMessage
	{
		public UserSettings Settings;

		SetUserSettingsMessage() : base(EMessage.SetUserSettings) { }

		public SetUserSettingsMessage(UserSettings settings) : this()
		{
			Settings = settings;
		}
	}

	/// <summary>
	/// Sends a whole PlayerSurvey object under the PlayerSurvey kind, while the class below sends
	/// one answer at a time.
	/// </summary>
	[Readable(MaxLen = 100)]
	public class PlayerSurveyMessage : NetMessage
	{
		public PlayerSurvey PlayerSurvey;

		PlayerSurveyMessage() : base(EMessage.PlayerSurvey) { }

		public PlayerSurveyMessage(PlayerSurvey playerSurvey) : this()
		{
			this.PlayerSurvey = playerSurvey;
		}
	}
	
	/// <summary>
	/// Carries one survey step as two plain strings, a stage and a response key, with no
	/// PlayerSurvey object involved.
	/// </summary>
	[Readable(MaxLen = 200)]
	public class PlayerSurveyIncrementalMessage : NetMessage
	{
		public string Stage;
		public string ResponseKey;

		PlayerSurveyIncrementalMessage() : base(EMessage.PlayerSurveyIncremental) { }

		public PlayerSurveyIncrementalMessage(string stage, string responseKey) : this()
		{
			Stage = stage;
			ResponseKey = responseKey;
		}
	}
	
	/// <summary>
	/// Bundles a mission, its trigger event, a position in a sequence and the sequence length, plus
	/// the action taken. The constructor copies all five values as given and does not compare
	/// SequenceTime with SequenceLength.
	/// </summary>
	[Readable(MaxLen = 200)]
	public class StorySequenceActionMessage : NetMessage
	{
		public GUID MissionGuid;
		public StoryTriggerEvent StoryTriggerEvent;
		public float SequenceTime;
		public float SequenceLength;
		public StorySequenceAction StorySequenceAction;

		StorySequenceActionMessage() : base(EMessage.StorySequenceAction) { }

		public StorySequenceActionMessage(GUID missionGuid, StoryTriggerEvent storyTriggerEvent, float sequenceTime, float sequenceLength, StorySequenceAction storySequenceAction) : this()
		{
			MissionGuid = missionGuid;
			StoryTriggerEvent = storyTriggerEvent;
			SequenceTime = sequenceTime;
			SequenceLength = sequenceLength;
			StorySequenceAction = storySequenceAction;
		}
	}
	
	/// <summary>
	/// Its only public constructor takes a token, so every instance built from outside has Token
	/// assigned alongside the portrait GUID.
	/// </summary>
	[Readable(MaxLen = 100)]
	public class SetPlayerProfileDataMessage : NetMessage
	{
		public GUID Portrait;

		SetPlayerProfileDataMessage() : base(EMessage.SetPlayerProfileData) { }

		public SetPlayerProfileDataMessage(ulong token, GUID portrait) : this()
		{
			Token = token;
			Portrait = portrait;
		}
	}
	
	public class SetPlayerFlagMessage : NetMessage
	{
		public PlayerDataStatusFlags Flags;
	
		SetPlayerFlagMessage() : base(EMessage.SetPlayerFlag) { }
	
		/// <summary>
		/// Calls the base constructor directly instead of this(). The effect is the same, because
		/// the private constructor does nothing beyond passing SetPlayerFlag. No token is taken, so
		/// Token stays at the base default.
		/// </summary>
		public SetPlayerFlagMessage(PlayerDataStatusFlags flags) : base(EMessage.SetPlayerFlag)
		{
			Flags = flags;
		}
	}

	[Readable(MaxLen = 100)]
	public class ChangePlayerNameMessage : NetMessage
	{
		public string Name;

		ChangePlayerNameMessage() : base(EMessage.ChangePlayerName) { }
		
		public ChangePlayerNameMessage(ulong token, string name) : this()
		{
			Token = token;
			Name = name;
		}
	}
	
	[Readable(MaxLen = 1500)]
	public class SetHintMessage : NetMessage
	{
		/// <summary>
		/// Maps each hint to an integer value. It is null only when the dictionary constructor was
		/// given null or the private constructor was used.
		/// </summary>
		public Dictionary<Hint, int> hints;

		SetHintMessage() : base(EMessage.SetHint) { }

		/// <summary>
		/// Builds a fresh one-entry dictionary. For example, SetHintMessage(h, 2) yields hints
		/// holding h mapped to 2.
		/// </summary>
		public SetHintMessage(Hint hint, int value) : this()
		{
			hints = new Dictionary<Hint, int>();
			hints.Add(hint, value);
		}

		public SetHintMessage(Dictionary<Hint, int> hints) : this()
		{
			// Copies the caller's dictionary, so later edits to the caller's dictionary do not
			// change this message. The copy uses the default key comparer rather than any comparer
			// the source had. A null argument leaves hints null rather than empty, so readers must
			// allow for null.
			this.hints = hints != null ? new Dictionary<Hint, int>(hints) : null;
		}
	}

	/// <summary>
	/// Has only a public parameterless constructor and no fields, so the GetGold kind is the whole
	/// payload and no token is set here.
	/// </summary>
	[Readable(MaxLen=50)]
	public class PlayerGoldGet_ClFe : NetMessage
	{
		public PlayerGoldGet_ClFe() : base(EMessage.GetGold) { }
	}

	[Readable(MaxLen = 50)]
	public class InventoryGet_ClFe : NetMessage
	{
		InventoryGet_ClFe() : base(EMessage.GetInventory) { }

		/// <summary>
		/// Passes the token to the base together with the kind, instead of assigning Token after
		/// this() as many classes in this file do.
		/// </summary>
		public InventoryGet_ClFe(ulong token) : base(EMessage.GetInventory, token) { }
	}
	
	/// <summary>
	/// Shares the GetInventory kind with InventoryGet_ClFe. Inventory is readonly, so only a
	/// constructor can set it; the private constructor leaves it at its default.
	/// </summary>
	public class InventoryGetResponse_FeCl : NetMessage
	{
		public readonly Inventory Inventory;

		InventoryGetResponse_FeCl() : base(EMessage.GetInventory) { }

		public InventoryGetResponse_FeCl(ulong token, Inventory inventory) : base(EMessage.GetInventory, token)
		{
			Inventory = inventory;
		}
	}
	
	[Readable(MaxLen = 50)]
	public class GetCollectionMessage : NetMessage
	{
		/// <summary>
		/// Uses the GetCollection kind, which CollectionDataMessage below also uses for its reply.
		/// </summary>
		GetCollectionMessage() : base(EMessage.GetCollection) { }

		public GetCollectionMessage(ulong token) : this()
		{
			Token = token;
		}
	}

	[Readable(MaxLen = 50)]
	public class ClearNewCardsMessage : NetMessage
	{
		/// <summary>
		/// Public and parameterless with no fields, so the message carries nothing beyond its
		/// ClearNewCards kind.
		/// </summary>
		public ClearNewCardsMessage() : base(EMessage.ClearNewCards) { }
	}

	public class CollectionDataMessage : NetMessage
	{
		public CardCollection Collection;

		CollectionDataMessage() : base(EMessage.GetCollection) { }
		
		public CollectionDataMessage(ulong token, CardCollection collection) : this()
		{
			Token = token;
			Collection = collection;
		}
	}
	
	[Readable(MaxLen = 50)]
	public class GetDeckListMessage : NetMessage
	{
		/// <summary>
		/// Unlike most classes here, the parameterless constructor is public, so callers can send
		/// this request without a token.
		/// </summary>
		public GetDeckListMessage(): base(EMessage.GetDeckList) { }

		public GetDeckListMessage(ulong token) : this()
		{
			Token = token;
		}
	}
	
	[Readable(MaxLen=50)]
	public class TwitchTokenGet_ClFe : NetMessage
	{
		TwitchTokenGet_ClFe() : base(EMessage.GetTwitchToken) { }

		public TwitchTokenGet_ClFe(ulong token) : this()
		{
			Token = token;
		}
	}
	
	/// <summary>
	/// Uses one of two shapes, chosen by the constructor. The success form fills Id, AccessToken
	/// and Expiry and leaves Error null. The error form fills only Error, leaving both strings null
	/// and Expiry at TimeSpan.Zero.
	/// </summary>
	public class TwitchTokenGetResponse_FeCl : NetMessage
	{
		public string Id;
		public string AccessToken;
		public TimeSpan Expiry;
		public string Error;

		TwitchTokenGetResponse_FeCl() : base(EMessage.GetTwitchToken) { }

		public TwitchTokenGetResponse_FeCl(ulong token, string id, string accessToken, TimeSpan expiry) : this()
		{
			Token = token;
			Id = id;
			AccessToken = accessToken;
			Expiry = expiry;
		}
		
		/// <summary>
		/// Error-only reply. Because Expiry is then TimeSpan.Zero, a reader cannot tell an error
		/// from a zero-length token by Expiry alone and has to look at Error.
		/// </summary>
		public TwitchTokenGetResponse_FeCl(ulong token, string error) : this()
		{
			Token = token;
			Error = error;
		}
	}

	public class DeckListDataMessage : NetMessage
	{
		public DeckList DeckList;

		DeckListDataMessage() : base(EMessage.GetDeckList) { }
		
		/// <summary>
		/// Passes the token to the base and shares the GetDeckList kind with GetDeckListMessage.
		/// </summary>
		public DeckListDataMessage(ulong token, DeckList decklist) : base(EMessage.GetDeckList, token)
		{
			DeckList = decklist;
		}
	}
	
	[Readable(MaxLen=80)]
	public class GetDeckMessage : NetMessage
	{
		public DBID Dbid;

		GetDeckMessage() : base(EMessage.GetDeck) { }
		
		/// <summary>
		/// Leaves Token at the base default. Use the two-argument form below when the reply must
		/// carry a token.
		/// </summary>
		public GetDeckMessage(DBID dbid) : this()
		{
			Dbid = dbid;
		}
		
		public GetDeckMessage(ulong token, DBID dbid) : this()
		{
			Token = token;
			Dbid = dbid;
		}
	}
	
	/// <summary>
	/// Shares the GetDeck kind with GetDeckMessage. It has no constructor that takes a token, so
	/// Token keeps the base default.
	/// </summary>
	public class DeckDataMessage : NetMessage
	{
		public Deck Deck;

		DeckDataMessage() : base(EMessage.GetDeck) { }

		public DeckDataMessage(Deck deck):this()
		{
			Deck = deck;
		}
	}
	
	[Readable(MaxLen=2500)]
	public class GetAllDecksMessage : NetMessage
	{
		/// <summary>
		/// The field initializer runs under every constructor, including the private one, so Known
		/// starts as an empty set. The token constructor adds nothing to it, which leaves filling
		/// it to the caller.
		/// </summary>
		public HashSet<DBID> Known = new HashSet<DBID>();

		GetAllDecksMessage() : base(EMessage.GetAllDecks) { }
		
		public GetAllDecksMessage(ulong token) : this()
		{
			Token = token;
		}
	}
	
	public class AllDecksDataMessage : NetMessage
	{
		public List<Deck> Decks;

		AllDecksDataMessage() : base(EMessage.GetAllDecks) { }

		/// <summary>
		/// Stores the list reference without copying it. Unlike SetHintMessage, later changes the
		/// caller makes to that list show up in this message.
		/// </summary>
		public AllDecksDataMessage(ulong token, List<Deck> decks) : this()
		{
			Token = token;
			Decks = decks;
		}
	}
	
	/// <summary>
	/// Carries a whole Deck, so its MaxLen of 30000 is far above the other deck requests here.
	/// </summary>
	[Readable(MaxLen = 30000)]
	public class SaveDeckMessage_ClFe : NetMessage
	{
		public Deck Deck;

		SaveDeckMessage_ClFe() : base(EMessage.SaveDeck) { }
		
		public SaveDeckMessage_ClFe(ulong token, Deck deck) : this()
		{
			Token = token;
			Deck = deck;
		}
	}
	
	/// <summary>
	/// Shares the SaveDeck kind with the request above and returns the deck's DBID along with the
	/// token.
	/// </summary>
	public class SaveDeckMessage_FeCl : NetMessage
	{
		public DBID DeckId;

		SaveDeckMessage_FeCl() : base(EMessage.SaveDeck) { }
		
		public SaveDeckMessage_FeCl(ulong token, DBID deckId) : this()
		{
			Token = token;
			DeckId = deckId;
		}
	}
	
	[Readable(MaxLen = 80)]
	public class DeleteDeckMessage : NetMessage
	{
		public DBID DeckId;

		DeleteDeckMessage() : base(EMessage.DeleteDeck) { }

		/// <summary>
		/// Takes no token, so Token keeps the base default.
		/// </summary>
		public DeleteDeckMessage(DBID dbid) : this()
		{
			DeckId = dbid;
		}
	}
	
	[Readable(MaxLen = 80)]
	public class SetEquippedDeckMessage : NetMessage
	{
		public DBID DeckId;

		SetEquippedDeckMessage() : base(EMessage.SetEquippedDeck) { }

		public SetEquippedDeckMessage(ulong token, DBID deckId) : base(EMessage.SetEquippedDeck, token)
		{
			DeckId = deckId;
		}
	}
	
	[Readable(MaxLen = 80)]
	public class ClearDeckRecordMessage : NetMessage
	{
		public DBID DeckId;

		ClearDeckRecordMessage() : base(EMessage.ClearDeckRecord) { }
		
		public ClearDeckRecordMessage(ulong token, DBID dbid) : this()
		{
			Token = token;
			DeckId = dbid;
		}
	}
	
	/// <summary>
	/// CardGuid and Amt are readonly and set only by the public constructor. The private
	/// constructor leaves them at their defaults.
	/// </summary>
	[Readable(MaxLen = 80)]
	public class UnmakeCard_ClFe : NetMessage
	{
		public readonly GUID CardGuid;
		public readonly int Amt;

		UnmakeCard_ClFe() : base(EMessage.UnmakeCard) { }

		public UnmakeCard_ClFe(ulong token, GUID cardGuid, int amt) : base(EMessage.UnmakeCard, token)
		{
			CardGuid = cardGuid;
			Amt = amt;
		}
	}
	
	/// <summary>
	/// Echoes CardGuid and Amt from the request and adds Count. All three are readonly and carried
	/// with the token under the shared UnmakeCard kind.
	/// </summary>
	public class UnmakeCard_FeCl : NetMessage
	{
		public readonly GUID CardGuid;
		public readonly int Count;
		public readonly int Amt;

		UnmakeCard_FeCl() : base(EMessage.UnmakeCard) { }

		public UnmakeCard_FeCl(ulong token, GUID cardGuid, int count, int amt) : base(EMessage.UnmakeCard, token)
		{
			CardGuid = cardGuid;
			Count = count;
			Amt = amt;
		}
	}
	
	/// <summary>
	/// Carries two flags along with the card and amount. Both are readonly, so they can only be set
	/// through this constructor.
	/// </summary>
	[Readable(MaxLen = 200)]
	public class MakeCard_ClFe : NetMessage
	{
		public readonly GUID CardGuid;
		public readonly bool UseWild;
		public readonly bool PrestigeUpgrade;
		public readonly int Amt;

		MakeCard_ClFe() : base(EMessage.MakeCard) { }

		public MakeCard_ClFe(ulong token, GUID cardGuid, bool useWild, bool prestigeUpgrade, int amt) : base(EMessage.MakeCard, token)
		{
			CardGuid = cardGuid;
			UseWild = useWild;
			PrestigeUpgrade = prestigeUpgrade;
			Amt = amt;
		}
	}

	public class MakeCard_FeCl : NetMessage
	{
		public readonly GUID CardGuid;
		public readonly int Count;
		public readonly GUID CostCardGuid;
		/// <summary>
		/// Declared uint, so it cannot hold a negative value.
		/// </summary>
		public readonly uint Remaining;
		public readonly int Amt;

		MakeCard_FeCl() : base(EMessage.MakeCard) { }

		public MakeCard_FeCl(ulong token, GUID cardGuid, int count, GUID costCardGuid, uint remaining, int amt) : base(EMessage.MakeCard, token)
		{
			CardGuid = cardGuid;
			Count = count;
			CostCardGuid = costCardGuid;
			Remaining = remaining;
			Amt = amt;
		}
	}

	/// <summary>
	/// Carries one flag, Preview, under the AutoUnmake kind that the reply below also uses.
	/// </summary>
	[Readable(MaxLen = 80)]
	public class AutoUnmake_ClFe : NetMessage
	{
		public readonly bool Preview;

		AutoUnmake_ClFe() : base(EMessage.AutoUnmake) { }

		public AutoUnmake_ClFe(ulong token, bool preview) : base(EMessage.AutoUnmake, token)
		{
			Preview = preview;
		}
	}

	public class AutoUnmake_FeCl : NetMessage
	{
		/// <summary>
		/// A value type, so entries read from Cards are copies. Changing a field of a fetched entry
		/// does not change the list until the entry is stored back.
		/// </summary>
		public struct Info
		{
			public GUID guid;
			public int count;
			public int essence;
			
			public Info(GUID guid, int count, int essence)
			{
				this.guid = guid;
				this.count = count;
				this.essence = essence;
			}
		}
		
		/// <summary>
		/// Count and Essence sit beside Cards. Nothing in this class ties them to the entries'
		/// count or essence fields.
		/// </summary>
		public int Count;
		public int Essence;
		public List<Info> Cards;

		AutoUnmake_FeCl() : base(EMessage.AutoUnmake) { }

		public AutoUnmake_FeCl(ulong token, int count, int essence, List<Info> cards) : base(EMessage.AutoUnmake, token)
		{
			Count = count;
			Essence = essence;
			Cards = cards;
		}
	}

	/// <summary>
	/// Has the same shape as the mythril class below. The two differ only in their EMessage kind,
	/// which is what tells the currencies apart.
	/// </summary>
	[Readable(MaxLen = 80)]
	public class BuyStoreItemWithGold_ClFe : NetMessage
	{
		public readonly GUID StoreSkuGuid;
		public readonly int Count;

		BuyStoreItemWithGold_ClFe() : base(EMessage.BuyStoreItemWithGold) { }

		public BuyStoreItemWithGold_ClFe(ulong token, GUID storeSkuGuid, int count) : base(EMessage.BuyStoreItemWithGold, token)
		{
			StoreSkuGuid = storeSkuGuid;
			Count = count;
		}
	}
	
	[Readable(MaxLen = 80)]
	public class BuyStoreItemWithMythril_ClFe : NetMessage
	{
		public readonly GUID StoreSkuGuid;
		public readonly int Count;

		BuyStoreItemWithMythril_ClFe() : base(EMessage.BuyStoreItemWithMythril) { }

		public BuyStoreItemWithMythril_ClFe(ulong token, GUID storeSkuGuid, int count) : base(EMessage.BuyStoreItemWithMythril, token)
		{
			StoreSkuGuid = storeSkuGuid;
			Count = count;
		}
	}
	
	/// <summary>
	/// Unlike the gold and mythril requests, these fields are not readonly. The delays are floats,
	/// and the two flags are set together through the constructor.
	/// </summary>
	[Readable(MaxLen=120)]
	public class BuyStoreItemWithTestPayment_ClFe : NetMessage
	{
		public GUID StoreItemGuid;
		public float PurchaseDelay;
		public bool SimulateError;
		public bool IssueRefund;
		public float RefundDelay;

		BuyStoreItemWithTestPayment_ClFe() : base(EMessage.BuyStoreItemWithTestPayment) { }

		public BuyStoreItemWithTestPayment_ClFe(ulong token, GUID storeItemGuid, float purchaseDelay, bool simulateError,
				bool issueRefund, float refundDelay) : base(EMessage.BuyStoreItemWithTestPayment, token)
		{
			StoreItemGuid = storeItemGuid;
			PurchaseDelay = purchaseDelay;
			SimulateError = simulateError;
			IssueRefund = issueRefund;
			RefundDelay = refundDelay;
		}
	}
	
	/// <summary>
	/// Its kind, BuyStoreItem, is different from the kind of every buy request in this file. It
	/// carries only the token and a PurchaseResult.
	/// </summary>
	public class BuyStoreItemPurchaseResponse_FeCl : NetMessage
	{
		public PurchaseResult Result;

		BuyStoreItemPurchaseResponse_FeCl() : base(EMessage.BuyStoreItem) { }

		public BuyStoreItemPurchaseResponse_FeCl(ulong token, PurchaseResult result) : base(EMessage.BuyStoreItem, token)
		{
			Result = result;
		}
	}
	
	[Readable(MaxLen=80)]
	public class BuyStoreItemWithXsolla_ClFe : NetMessage
	{
		public GUID StoreItemGuid;

		BuyStoreItemWithXsolla_ClFe() : base(EMessage.BuyStoreItemWithXsolla) { }
		
		public BuyStoreItemWithXsolla_ClFe(ulong token, GUID storeItemGuid) : base(EMessage.BuyStoreItemWithXsolla, token)
		{
			StoreItemGuid = storeItemGuid;
		}
	}
	
	public class BuyStoreItemWithXsollaResponse_FeCl : NetMessage
	{
		public string XsollaToken;
		public bool SandboxMode;
		public string Error;

		BuyStoreItemWithXsollaResponse_FeCl() : base(EMessage.BuyStoreItemWithXsolla) { }

		/// <summary>
		/// Sets the token string, sandbox flag and error all in one call, so one reply can carry
		/// both a token and an error.
		/// </summary>
		public BuyStoreItemWithXsollaResponse_FeCl(ulong token, string xsollaToken, bool sandboxMode, string error) : base(EMessage.BuyStoreItemWithXsolla, token)
		{
			XsollaToken = xsollaToken;
			SandboxMode = sandboxMode;
			Error = error;
		}
	}
	
	[Readable(MaxLen=200)]
	public class BuyStoreItemWithSteam_ClFe : NetMessage
	{
		public GUID StoreItemGuid;
		public ulong SteamId;
		public string SteamLanguage;

		BuyStoreItemWithSteam_ClFe() : base(EMessage.BuyStoreItemWithSteam) { }
		
		public BuyStoreItemWithSteam_ClFe(ulong token, GUID storeItemGuid, ulong steamId, string steamLanguage) : base(EMessage.BuyStoreItemWithSteam, token)
		{
			StoreItemGuid = storeItemGuid;
			SteamId = steamId;
			SteamLanguage = steamLanguage;
		}
	}
	
	/// <summary>
	/// Returns the OrderId that SteamFinalizePurchase_ClFe later sends back, together with an error
	/// string.
	/// </summary>
	public class BuyStoreItemWithSteamResponse_FeCl : NetMessage
	{
		public ulong OrderId;
		public string Error;

		BuyStoreItemWithSteamResponse_FeCl() : base(EMessage.BuyStoreItemWithSteam) { }

		public BuyStoreItemWithSteamResponse_FeCl(ulong token, ulong orderId, string error) : base(EMessage.BuyStoreItemWithSteam, token)
		{
			OrderId = orderId;
			Error = error;
		}
	}
	
	[Readable(MaxLen=80)]
	public class SteamFinalizePurchase_ClFe : NetMessage
	{
		public ulong OrderId;

		SteamFinalizePurchase_ClFe() : base(EMessage.SteamFinalizePurchase) { }
		
		public SteamFinalizePurchase_ClFe(ulong token, ulong orderId) : base(EMessage.SteamFinalizePurchase, token)
		{
			OrderId = orderId;
		}
	}
	
	/// <summary>
	/// Carries only an error string with the token under the SteamFinalizePurchase kind.
	/// </summary>
	public class SteamFinalizePurchaseResponse_FeCl : NetMessage
	{
		public string Error;

		SteamFinalizePurchaseResponse_FeCl() : base(EMessage.SteamFinalizePurchase) { }

		public SteamFinalizePurchaseResponse_FeCl(ulong token, string error) : base(EMessage.SteamFinalizePurchase, token)
		{
			Error = error;
		}
	}
	
	[Readable(MaxLen=80)]
	public class UnityIapCheckPurchase_ClFe : NetMessage
	{
		public PaymentProvider PaymentProvider;
		public GUID Sku;

		UnityIapCheckPurchase_ClFe() : base(EMessage.UnityIapCheckPurchase) { }

		public UnityIapCheckPurchase_ClFe(ulong token, PaymentProvider paymentProvider, GUID sku) : base(EMessage.UnityIapCheckPurchase, token)
		{
			PaymentProvider = paymentProvider;
			Sku = sku;
		}
	}
	
	/// <summary>
	/// Carries only an error string with the token under the UnityIapCheckPurchase kind.
	/// </summary>
	public class UnityIapCheckPurchaseResponse_FeCl : NetMessage
	{
		public string Error;

		UnityIapCheckPurchaseResponse_FeCl() : base(EMessage.UnityIapCheckPurchase) { }

		public UnityIapCheckPurchaseResponse_FeCl(ulong token, string error) : base(EMessage.UnityIapCheckPurchase, token)
		{
			Error = error;
		}
	}
	
	/// <summary>
	/// Has the largest MaxLen in this file, 32768, because Receipt is a free-length string.
	/// LocalPrice is a decimal, so the price is kept exactly.
	/// </summary>
	[Readable(MaxLen=32768)]
	public class UnityIapProcessPurchase_ClFe : NetMessage
	{
		public PaymentProvider PaymentProvider;
		public string TransactionId;
		public GUID Sku;
		public string IsoCurrencyCode;
		public decimal LocalPrice;
		public string Receipt;

		UnityIapProcessPurchase_ClFe() : base(EMessage.UnityIapProcessPurchase) { }
		
		/// <summary>
		/// Takes no token, so Token keeps the base default.
		/// </summary>
		public UnityIapProcessPurchase_ClFe(PaymentProvider paymentProvider, string transactionId, GUID sku, string isoCurrencyCode, decimal localPrice, string receipt) : this()
		{
			PaymentProvider = paymentProvider;
			TransactionId = transactionId;
			Sku = sku;
			IsoCurrencyCode = isoCurrencyCode;
			LocalPrice = localPrice;
			Receipt = receipt;
		}
	}
	
	/// <summary>
	/// Also has no token. TransactionId is the field it shares with the request, and Retry is set
	/// alongside Error.
	/// </summary>
	public class UnityIapProcessPurchaseResponse_FeCl : NetMessage
	{
		public string TransactionId;
		public string Error;
		public bool Retry;

		UnityIapProcessPurchaseResponse_FeCl() : base(EMessage.UnityIapProcessPurchase) { }

		public UnityIapProcessPurchaseResponse_FeCl(string transactionId, string error, bool retry) : this()
		{
			TransactionId = transactionId;
			Error = error;
			Retry = retry;
		}
	}
	
	public class ExternalTxnFulfilledMessage_FeCl : NetMessage
	{
		public GUID Sku;
		public bool IsRefund;
		public Rewards Rewards;

		ExternalTxnFulfilledMessage_FeCl() : base(EMessage.FulfillExternalTxn) { }

		/// <summary>
		/// The parameter order (sku, rewards, isRefund) differs from the field order. Keep this in
		/// mind when adding arguments.
		/// </summary>
		public ExternalTxnFulfilledMessage_FeCl(GUID sku, Rewards rewards, bool isRefund) : this()
		{
			Sku = sku;
			Rewards = rewards;
			IsRefund = isRefund;
		}
	}
	
	[Readable(MaxLen=80)]
	public class GetPaymentConfig_ClFe : NetMessage
	{
		public PaymentProvider PaymentProvider;

		GetPaymentConfig_ClFe() : base(EMessage.PaymentConfig) { }
		
		public GetPaymentConfig_ClFe(ulong token, PaymentProvider paymentProvider) : base(EMessage.PaymentConfig, token)
		{
			PaymentProvider = paymentProvider;
		}
	}
	
	[Readable(MaxLen=80)]
	public class PaymentConfig_FeCl : NetMessage
	{
		/// <summary>
		/// Besides the availability flag and product id suffix, the reply repeats the
		/// PaymentProvider that the request named.
		/// </summary>
		public PaymentProvider PaymentProvider;
		public bool Available;
		public string ProductIdSuffix;

		PaymentConfig_FeCl() : base(EMessage.PaymentConfig) { }

		public PaymentConfig_FeCl(ulong token, PaymentProvider paymentProvider, bool available, string productIdSuffix) : base(EMessage.PaymentConfig, token)
		{
			PaymentProvider = paymentProvider;
			Available = available;
			ProductIdSuffix = productIdSuffix;
		}
	}
	
	[Readable(MaxLen=160)]
	public class PaymentMetricsEvent_ClFe : NetMessage
	{
		public PaymentProvider PaymentProvider;
		public DBID AccountId;
		public GUID Sku;
		public PaymentStep PaymentStep;

		PaymentMetricsEvent_ClFe() : base(EMessage.PaymentMetricsEvent) { }
		
		/// <summary>
		/// Takes no token and carries the account id explicitly as a DBID.
		/// </summary>
		public PaymentMetricsEvent_ClFe(PaymentProvider paymentProvider, DBID accountId, GUID sku, PaymentStep paymentStep) : this()
		{
			PaymentProvider = paymentProvider;
			AccountId = accountId;
			Sku = sku;
			PaymentStep = paymentStep;
		}
	}

	[Readable(MaxLen = 200)]
	public class RedeemCodeMessage_ClFe : NetMessage
	{
		public readonly string Code;

		RedeemCodeMessage_ClFe() : base(EMessage.RedeemCode) { }

		public RedeemCodeMessage_ClFe(ulong token, string code) : base(EMessage.RedeemCode, token)
		{
			Code = code;
		}
	}

	/// <summary>
	/// Holds either Error or Rewards, depending on which constructor was used. The other field
	/// stays at its default. Both are readonly.
	/// </summary>
	[Readable(MaxLen = 2000)]
	public class RedeemCodeResponseMessage_FeCl : NetMessage
	{
		public readonly string Error;
		public readonly Rewards Rewards;
		
		RedeemCodeResponseMessage_FeCl() : base(EMessage.RedeemCode) { }

		public RedeemCodeResponseMessage_FeCl(ulong token, string error) : base(EMessage.RedeemCode, token)
		{
			Error = error;
		}

		public RedeemCodeResponseMessage_FeCl(ulong token, Rewards rewards) : base(EMessage.RedeemCode, token)
		{
			Rewards = rewards;
		}
	}
	
	[Readable(MaxLen = 80)]
	public class OpenPack_ClFe : NetMessage
	{
		public readonly GUID PackType;

		OpenPack_ClFe() : base(EMessage.OpenPack) { }

		public OpenPack_ClFe(ulong token, GUID packType) : base(EMessage.OpenPack, token)
		{
			PackType = packType;
		}
	}
	
	public class OpenPackResponse_FeCl : NetMessage
	{
		public List<GUID> CardGuids;
		public string Error;

		OpenPackResponse_FeCl() : base(EMessage.OpenPack) { }

		/// <summary>
		/// Sets the card list and the error in one call. Either or both may be given, and the list
		/// is stored without copying.
		/// </summary>
		public OpenPackResponse_FeCl(ulong token, List<GUID> cardGuids, string error) : base(EMessage.OpenPack, token)
		{
			CardGuids = cardGuids;
			Error = error;
		}
	}
	
	[Readable(MaxLen = 80)]
	public class WeeklyChestOpen_ClFe : NetMessage
	{
		WeeklyChestOpen_ClFe() : base(EMessage.OpenWeeklyChest) { }

		public WeeklyChestOpen_ClFe(ulong token) : base(EMessage.OpenWeeklyChest, token) { }
	}

	public class WeeklyChestOpenResponse_FeCl : NetMessage
	{
		public Rewards Rewards;
		public string Error;
		public DateTime LastOpen;
		public DateTime EnergyTimestamp;

		WeeklyChestOpenResponse_FeCl() : base(EMessage.OpenWeeklyChest) { }

		/// <summary>
		/// Error comes last here, after the two timestamps, unlike most replies in this file where
		/// the error follows the token.
		/// </summary>
		public WeeklyChestOpenResponse_FeCl(ulong token, Rewards rewards, DateTime lastOpen, DateTime energyTimestamp, string error) : base(EMessage.OpenWeeklyChest, token)
		{
			Rewards = rewards;
			LastOpen = lastOpen;
			EnergyTimestamp = energyTimestamp;
			Error = error;
		}
	}
	
	[Readable(MaxLen=160)]
	public class GetRankedSeasonInfo_ClFe : NetMessage
	{
		public uint SeasonSeqId;
		public DBID Id;

		GetRankedSeasonInfo_ClFe() : base(EMessage.GetRankedSeason) { }

		/// <summary>
		/// Passes only the kind to the base and then assigns Token, SeasonSeqId and Id. This is the
		/// same pattern as the reply below.
		/// </summary>
		public GetRankedSeasonInfo_ClFe(ulong token, uint seq, DBID id) : base(EMessage.GetRankedSeason)
		{
			this.Token = token;
			this.SeasonSeqId = seq;
			this.Id = id;
		}
	}
	
	public class GetRankedSeasonInfo_FeCl : NetMessage
	{
		public uint SequenceId;
		public string Data;

		GetRankedSeasonInfo_FeCl() : base(EMessage.GetRankedSeason) { }
		
		/// <summary>
		/// Returns a sequence id and a string payload. Data is stored as given, with no parsing
		/// here.
		/// </summary>
		public GetRankedSeasonInfo_FeCl(ulong token, uint seq, string data) : base(EMessage.GetRankedSeason)
		{
			this.Token = token;
			this.SequenceId = seq;
			this.Data = data;
		}
	}

	[Readable(MaxLen = 160)]
	public class GetRankedInfo_ClFe : NetMessage
	{
		public uint LeagueSeqId;
		public DBID Id;

		GetRankedInfo_ClFe() : base(EMessage.GetRanked) { }

		/// <summary>
		/// Follows the same pattern as the season request, with a league sequence id in place of
		/// the season one.
		/// </summary>
		public GetRankedInfo_ClFe(ulong token, uint leagueseq, DBID id) : base(EMessage.GetRanked)
		{
			this.Token = token;
			this.LeagueSeqId = leagueseq;
			this.Id = id;
		}
	}

	public class GetRankedInfo_FeCl : NetMessage
	{
		public uint SequenceId;
		public string Data;

		GetRankedInfo_FeCl() : base(EMessage.GetRanked) { }
		
		/// <summary>
		/// Mirrors GetRankedSeasonInfo_FeCl but uses the GetRanked kind.
		/// </summary>
		public GetRankedInfo_FeCl(ulong token, uint seq, string data) : base(EMessage.GetRanked) 
		{
			this.Token = token;
			this.SequenceId = seq;
			this.Data = data;
		}
	}

	[Readable(MaxLen = 200)]
	public class StartSinglePlayerGameMessage_ClFe : NetMessage
	{
		public MatchType MatchType;
		public GUID MissionGuid;
		public DBID DeckId;
		public DBID DeckId2;
		
		StartSinglePlayerGameMessage_ClFe() : base(EMessage.StartSinglePlayerGame) { }

		/// <summary>
		/// Sets DeckId2 to DBID.Invalid explicitly, so a single-deck start is marked invalid rather
		/// than left at the default DBID value.
		/// </summary>
		public StartSinglePlayerGameMessage_ClFe(MatchType matchType, GUID missionGuid, DBID deckId) : this()
		{
			MatchType = matchType;
			MissionGuid = missionGuid;
			DeckId = deckId;
			DeckId2 = DBID.Invalid;
		}
		
		public StartSinglePlayerGameMessage_ClFe(MatchType matchType, GUID missionGuid, DBID deckId, DBID deckId2) : this()
		{
			MatchType = matchType;
			MissionGuid = missionGuid;
			DeckId = deckId;
			DeckId2 = deckId2;
		}
	}
	
	[Readable(MaxLen = 80)]
	public class StartSinglePlayerDemoGameMessage_ClFe : NetMessage
	{
		/// <summary>
		/// A GUID, unlike the DBID deck ids used elsewhere in this file.
		/// </summary>
		public GUID DeckId;

		StartSinglePlayerDemoGameMessage_ClFe() : base(EMessage.StartSinglePlayerDemoGame) { }

		public StartSinglePlayerDemoGameMessage_ClFe(GUID deckId) : this()
		{
			DeckId = deckId;
		}
	}
}
