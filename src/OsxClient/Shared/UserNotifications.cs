/*
 * Shows a macOS user notification with a title and body by scheduling it on the default
 * NSUserNotificationCenter.
 */
using AppKit;
using Foundation;

namespace Stratus.OsxClient.Shared
{
	class UserNotifications
	{
		public void ScheduleNotification(string title, string informativeText)
		{
			var notification = new NSUserNotification()
			{
				Title = title,
				InformativeText = informativeText,
			};
			var notificationCenter = NSUserNotificationCenter.DefaultUserNotificationCenter;
			notificationCenter.ScheduleNotification(notification);
		}
	}
}
