/*
 * Chooses which login notification a player sees next and records each display.
 * GetNextNotification scans every definition in LoginNotificationDatabase and keeps the
 * highest-priority one that passes several checks. It must be enabled and allowed in the current
 * context. It must also be under its display limit and past its cooldown, and its condition must
 * hold. The result is that definition's GUID, or GUID.Invalid. AcknowledgeNotification then raises
 * the per-player count and timestamp those checks read. Only GetNextNotification creates the
 * per-player dictionary, so for a player whose dictionary is null that call must come first.
 */
using System;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg {
public class DirtyLanguageTableRecord
{
    public readonly string Language;
    public readonly string BaseHash;
    public readonly string WorldHash;
    public readonly string ServerHash;

    public DirtyLanguageTableRecord(string language, string baseHash, string worldHash, string serverHash)
    {
        Language = language;

        BaseHash   = baseHash;
        WorldHash  = worldHash;
        ServerHash = serverHash;
    }
}

public class LoginNotificationData
{
    public GUID    Guid;
    public string  Name;
    public bool    IsEnabled;
    /// <summary>
    /// Higher values win; on equal priority the first definition met in the database's enumeration
    /// keeps its place.
    /// </summary>
    public int	   Priority;
    /// <summary>
    /// Maximum number of acknowledged displays; a limit of 0 means the notification is never
    /// chosen.
    /// </summary>
    public int     DisplayLimit;
    public bool    IsAllowedOnReturnToMainMenu;
    public TimeSpan DisplayCooldown;
    /// <summary>
    /// Empty means no condition; otherwise the text must match a case in IsValidCondition, or the
    /// notification is rejected with a warning.
    /// </summary>
    public string  Condition;
    public string  Prefab;
}

public class PlayerLoginNotificationData
{
    public GUID   Guid;
    public int    DisplayCount;
    /// <summary>
    /// Defaults to DateTime.MinValue, so a record that was never acknowledged passes any
    /// non-negative cooldown.
    /// </summary>
    public DateTime LastDisplay;
	
	private PlayerLoginNotificationData() {}
	
	public PlayerLoginNotificationData(GUID guid)
	{
		Guid = guid;
	}
}

public class SLoginNotificationController
{
	static GUID StarterPackStoreGuid = new GUID(1115760873083546225ul);
	
	public static GUID GetNextNotification(ILog log, bool isLogin, IPlayerData playerData)
	{
		// Login notifications are not displayed for new players.
		if (playerData.PlayStats.Wins < 1)
		{
			return GUID.Invalid;
		}
		
		// This field was added after CCGLIVE-23248, so we need to initialize it for new users (or old users switching from another patch).
		if (playerData.PlayerLoginNotificationData == null)
		{
			playerData.PlayerLoginNotificationData = new Dictionary<GUID, PlayerLoginNotificationData>();
		}
		
		LoginNotificationData nextNotification = null;
		
		foreach (var data in MTSingleton<LoginNotificationDatabase>.Instance.byguid.Values)
		{
			if (data.IsEnabled && (isLogin || data.IsAllowedOnReturnToMainMenu))
			{
				// Only definitions with a strictly higher priority than the current choice are
				// examined, so equal priorities keep the earlier one.
				if (nextNotification == null || nextNotification.Priority < data.Priority)
				{
					PlayerLoginNotificationData persistedData;
					if (!playerData.PlayerLoginNotificationData.TryGetValue(data.Guid, out persistedData))
					{
						// A fresh record for an unseen notification is not stored here; only
						// AcknowledgeNotification stores it.
						persistedData = new PlayerLoginNotificationData(data.Guid);
					}
					
					// Example: with DisplayLimit 3, DisplayCount 2 and a one-day cooldown, the
					// notification qualifies only once a full day has passed since LastDisplay.
					if (persistedData.DisplayCount < data.DisplayLimit && !(DateTime.UtcNow < persistedData.LastDisplay + data.DisplayCooldown) && (string.IsNullOrEmpty(data.Condition) || IsValidCondition(log, playerData, persistedData, data)))
					{
						nextNotification = data;
					}
				}
			}
		}
		
		return nextNotification != null ? nextNotification.Guid : GUID.Invalid;
	}
	
	static bool IsValidCondition(ILog log, IPlayerData playerData, PlayerLoginNotificationData persistedData, LoginNotificationData data)
	{
		switch (data.Condition)
		{
		case "IsGuestAccountAndNotPendingVerification":
			return (playerData.Flags & PlayerDataStatusFlags.IsGuestAccount) != 0 && (playerData.Flags & PlayerDataStatusFlags.IsAccountPendingVerification) == 0;
		
		case "IsEmailPendingVerification":
			return (playerData.Flags & PlayerDataStatusFlags.IsAccountPendingVerification) != 0;
		
		case "HasPlayed2v2":
			return (playerData.Flags & PlayerDataStatusFlags.HasPlayed2v2) != 0;
		
		case "IsStarterPackAvailable":
			var storeSku = MTSingleton<StoreSkuDatabase>.Instance.Get(StarterPackStoreGuid);
			
			if (playerData.StoreSkuToLimitedOfferData == null || !XDebug.Verify(storeSku != null) || (playerData.Flags & PlayerDataStatusFlags.IsGuestAccount) != 0)
			{
				return false;
			}
			
			// A negative OfferDuration skips the time window; otherwise the offer needs a recorded
			// start and must still be within start plus duration.
			if (storeSku.OfferDuration >= TimeSpan.Zero)
			{
				DateTime startDate;
				
				if (playerData.StoreSkuToLimitedOfferData == null || !playerData.StoreSkuToLimitedOfferData.TryGetValue(StarterPackStoreGuid, out startDate) || DateTime.UtcNow > startDate + storeSku.OfferDuration)
				{
					return false;
				}
			}
			
			var inventoryItems = playerData?.Inventory?.Items;
			
			if (inventoryItems == null)
			{
				return false;
			}
			
			foreach (var item in inventoryItems)
			{
				// The first inventory entry with the starter pack GUID decides: any quantity above
				// zero rejects, otherwise scanning stops and the condition holds.
				if (item.ItemTypeGuid == StarterPackStoreGuid)
				{
                    if (item.Quantity > 0)
                        return false;
                    else
                        break;
				}
			}
			
			return true;
		
		default:
			log.LogWarning("{0}[{1} unhandled condition: {2}", data.Name, data.Guid, data.Condition);
			
			return false;
		}
	}
	
	public static void AcknowledgeNotification(ILog log, GUID notificationGuid, IPlayerData playerData)
	{
		var data = MTSingleton<LoginNotificationDatabase>.Instance.Get(notificationGuid);
		
		if (log.Verify(data != null))
		{
			PlayerLoginNotificationData persistedData;
			if (!playerData.PlayerLoginNotificationData.TryGetValue(notificationGuid, out persistedData))
			{
				persistedData = new PlayerLoginNotificationData(data.Guid);
				// The new record goes into the player's dictionary before the updates below, so
				// those updates are kept with the player data.
				playerData.PlayerLoginNotificationData[notificationGuid] = persistedData;
			}
			
			persistedData.DisplayCount++;
			persistedData.LastDisplay = System.DateTime.UtcNow;
		}
	}
	
}
}
