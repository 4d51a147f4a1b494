/*
 * Declares the contracts that client UI objects, settings sources, store tiles and server-settings
 * holders expose to one another. The file holds only interface declarations, so it has no shared
 * state or call order of its own. Two handler interfaces extend IEventSystemHandler, which lets
 * Unity's event system deliver settings and resolution changes to components. IStoreTile gathers a
 * tile's setup, visibility, zoom and store opening, opened, closing and closed callbacks.
 * IServerSettings groups server tuning values for booster chances, matchmaking windows, ranked
 * limits and ranked rewards.
 */
using System;
using UnityEngine.EventSystems;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
public interface IRefreshText
{
	void RefreshText();
}

public interface IRefreshFraming
{
	void RefreshFraming();
}

public interface ITooltip
{
	Action<bool> OnFade { get; set; }
	void FadeIn();
	void FadeOut();
	void Destroy();
	void SetBias(UnityEngine.Vector3 bias);
}

public interface IIntroStageBanner {
	bool IsIntroDone { get; }
}

/// <summary>
/// Extending IEventSystemHandler lets ExecuteEvents.Execute target this interface, so Unity's event
/// system can call OnSettingsChange on any component that implements it.
/// </summary>
public interface ISettingsChangeHandler : IEventSystemHandler
{
	void OnSettingsChange();
}

public interface IResolutionChangeHandler : IEventSystemHandler
{
	void OnResolutionChange();
}

public interface INotifyPropertyChanged
{
	event EventHandler<PropertyChangedArgs> PropertyChanged;
}

public interface IYieldInstruction
{
	bool keepWaiting { get; }
}

public interface IGameSettingsHandle
{
	GameSettings GameSettings { get; }
	event EventHandler<SettingsChangedArgs> OnGameSettingsChanged;
}

public interface IZoomableObject
{
	bool IsZoomed { get; }
	bool CanBeZoomed();
	bool CanBeUnzoomed();
	void Zoom();
	void Unzoom();
}

public interface IStoreTile
{
	bool IsActiveSelf { get; }

	UnityEngine.MonoBehaviour MonoBehaviour { get; }
	StorePanel StorePanel { get; }
	StoreDisplayData StoreDisplayData { get; }

	bool IsZoomable { get; }
	UnityEngine.RectTransform AnimRoot { get; }
	UnityEngine.Vector2 ZoomOffset { get; }


	bool IsQualifiedToShow { get; }

	void Initialize(StorePanel storePanel, StoreDisplayData storeDisplayData);
	void SetActive(bool active);
	void OnStoreOpening();
	void OnStoreOpened();
	void OnStoreClosing();
	void OnStoreClosed();
	void OnNotQualifiedToShow();
	void Zoom();
	void Unzoom();
}

/// <summary>
/// internal limits this interface, and ISortOrderOverrideStackEntryData below, to the declaring
/// assembly, so code in other assemblies can neither implement nor reference them.
/// </summary>
internal interface ISortLayerAndOrder
{
	int SortingLayerId { get; set; }
	int OrderInLayer { get; set; }
	bool ExistsInScene { get; }
	void Update();
}

internal interface ISortOrderOverrideStackEntryData
{
	void Pop();
}

public interface IServerSettingsHandle
{
	IServerSettings ServerSettings { get; }
}

public interface IServerSettings
{
	GameSettings GameSettings { get; }

	int SpecialBoosterChance { get; }
	int[] VanityCardBoosterChance { get; }
	int[] WildCardBoosterChance { get; }

	int QueueTimetoMatchDisallowPlayerSec { get; }
	int[] QueueTimeToMatchSec { get; }
	int[] QueueTimeToMatchAnyoneSec { get; }
	int[] MatchMakerWindowMidRP { get; }
	int[] MatchMakerWindowMidMMR { get; }
	int[] MatchMakerWindowFullRP { get; }
	int[] MatchMakerWindowFullMMR { get; }

	int RankedEven { get; }
	int MmrEven { get; }

	int[] RankedLimitRP { get; }
	int[] RankedLimitMMR { get; }

	int[] RankedRewardWinVsAi { get; }
	int[] RankedRewardLossVsAi { get; }

	int[] RankedRewardWinVsEven { get; }
	int[] RankedRewardLossVsEven { get; }
	
	int[] RankedRewardWinVsLower { get; }
	int[] RankedRewardLossVsLower { get; }
	
	int[] RankedRewardWinVsHigher { get; }
	int[] RankedRewardLossVsHigher { get; }

	int NewAccountBonusPool { get; }
}

public interface ISlugContainerHandle
{
	ISlugContainer SlugContainer { get; }
}

}
