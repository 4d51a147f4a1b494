/*
 * Declares the contracts that link game logic, scripting and card UI. Game events can be validated
 * and performed on the server, cloned, and carry a throttle cost. Script actions and conditions
 * each take a trigger in Initialize and then a GameScriptContext by ref in Execute or Evaluate.
 * Server-side entities expose their card, zone, lane, abilities, value stores and checksum. UI
 * slugs and their containers receive Unity pointer and drag events.
 */
using System;
using System.Collections.Concurrent;
using UnityEngine;
using UnityEngine.EventSystems;
using BrisaTec.Util;


namespace BrisaTec.Ccg
{
public interface IGameEvent
{
	void Perform();
	bool SPerform(SGame sgame, IServerPlayer serverPlayer, GameHistory history, bool isLive, bool isLocal);
	bool IsNetReliable();
	bool Validate(SGame sgame, IServerPlayer serverPlayer);
	bool CanPerformDuringReplay { get; }
	bool Broadcast { get; }
	int ThrottleCost { get; }
	IGameEvent Clone();
}

public interface IGameScriptAction
{
	void Initialize(GameScriptTrigger trigger, bool isSessionTrigger);
	/// <summary>
	/// Because context is passed by ref, any change an action makes to it is visible to the caller
	/// once Execute returns.
	/// </summary>
	void Execute(ref GameScriptContext context);
}

public interface IGameScriptCondition
{
	void Initialize(GameScriptTrigger trigger);
	bool Evaluate(ref GameScriptContext context);
}

public interface ISEntity
{
	IID Iid { get; }
	string Desc { get; }
	int GetPlayerIdx(SGame sgame);
	int GetTeamIndex(SGame sgame);

	bool HasCard { get; }
	SCard SCard { get; }
	TargetZone Zone { get; }
	GUID CardGuid { get; }
	CardData CardData { get; }
	SAbilities Abilities { get; }
	int Lane { get; }
	ActionTarget.Type ActionTargetType { get; }

	ActionTarget BuildActionTarget();
	void OnAddOrRemoveAbilities(ref AddOrRemoveAbilityContext context);
	/// <summary>
	/// It takes a running value, cur, and returns a uint, which lets the checksums of several
	/// entities be chained one after another.
	/// </summary>
	uint Checksum(uint cur, ChecksumFlags checksumFlags);
	bool ImplementsValuesStore { get; }
	SValueStore ValueStoreImmutable { get; }
	SValueStore ValueStoreMutable { get; }
}

public interface ISelectableObject : IZoomableObject
{
	bool IsSelectable(SelectionController controller);
	void OnSelected(SelectionController controller);
	void OnUnselected(SelectionController controller);
}

public interface ISlug
{
	GameObject GameObject { get; }
	Transform Transform { get; }

	bool Selected { get; set; }
	bool Invalid { get; set; }
	SlugState State { get; set; }

	void OnPointerClick(PointerEventData eventData);
}

/// <summary>
/// Every pointer and drag handler takes the slug along with the event data, so one container can
/// serve all of the slugs it holds.
/// </summary>
public interface ISlugContainer
{
    void OnInitializePotentialDrag(PointerEventData eventData, BaseCardSlug slug);
    void OnBeginDrag(PointerEventData eventData, BaseCardSlug slug);
    void OnDrag(PointerEventData eventData, BaseCardSlug slug);
    void OnEndDrag(PointerEventData eventData, BaseCardSlug slug);
    void OnPointerClick(PointerEventData eventData, BaseCardSlug slug);
    void OnPointerEnter(PointerEventData eventData, BaseCardSlug slug);
    void OnPointerExit(PointerEventData eventData, BaseCardSlug slug);

	void SetFocusSlug(BaseCardSlug slug);
	bool IsDragging { get; }
	bool CanFocus { get; }
}

public interface IPosition
{
	Vector3 Position { get; set; }
	Transform Transform { get; }
}

public interface ISubSEntity : ISEntity
{
	bool OnAfterJsonDeserialize1Self(SGame sgame, SPlayer splayer);
	bool OnAfterJsonDeserialize2Post(SGame sgame, SPlayer splayer);
	ISubSEntity Clone(SGame sgame);
}

public interface IServerPlayer
{
	DBID AccountId { get; }

	void DailyMissionProgressIncrement(GUID dailyMissionGuid, long incrementAmount);
	void AchievementProgressIncrement(GUID achievementGuid, long incrementAmount);
}
}
