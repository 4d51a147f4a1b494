using System;
using System.Collections.Generic;
using BrisaTec.Util;

namespace BrisaTec.Ccg {
	/// <summary>
	/// Keeps the local notifications the game asks the device to show later, one per id; sending
	/// again with the same id replaces the earlier one. No device here shows them.
	/// </summary>
	public class LocalNotificationController : GlobalSingleton<LocalNotificationController> {
		public enum NotificationId {
			CreditsRegenerate = 1,
		}

		public class Notification {
			public NotificationId Id;
			public DateTime FireTimeUtc;
			public string Title;
			public string Content;
			public NotificationImportance Importance;
			public int? Badge;
			public bool RepeatDaily;
			public bool UseDefaultLightAndSound;
			public bool PlaceInGameNotificationCenter;
			public string Icon;
		}

		readonly Dictionary<NotificationId, Notification> scheduled = new Dictionary<NotificationId, Notification>();

		public void SendNotification(NotificationId id, DateTime fireUtc, string title, string content, NotificationImportance importance, int? badge, bool repeatDaily, bool useDefaultLightAndSound, bool placeInGameNotificationCenter, string icon) {
			scheduled[id] = new Notification {
				Id = id,
				FireTimeUtc = fireUtc,
				Title = title,
				Content = content,
				Importance = importance,
				Badge = badge,
				RepeatDaily = repeatDaily,
				UseDefaultLightAndSound = useDefaultLightAndSound,
				PlaceInGameNotificationCenter = placeInGameNotificationCenter,
				Icon = icon,
			};
		}

		public void CancelNotification(NotificationId id) {
			scheduled.Remove(id);
		}

		public void ClearNotifications() {
			scheduled.Clear();
		}
	}
}
