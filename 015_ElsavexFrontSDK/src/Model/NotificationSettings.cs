/*
 * An alert switch and a weekly alert cap. These default to false and zero.
 */
namespace Elsavex.Front.SDK.Model;

public class NotificationSettings
{
	public bool EnableAlerts { get; set; }

	public int MaximumWeeklyAlerts { get; set; }
}
