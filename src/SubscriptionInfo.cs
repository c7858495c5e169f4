/*
 * Plain data holder for subscription state: time left, expiry, plan, device counts and dedicated
 * IP, with no logic. Defaults are active, warning "none", and a device limit and usage of one
 * each.
 */
namespace MyVpnWindows
{
    public class SubscriptionInfo
    {
        public int SecondsRemaining { get; set; }
        public int DaysRemaining { get; set; }
        public int HoursRemaining { get; set; }
        public string ExpiresAt { get; set; } = string.Empty;
        public bool IsActive { get; set; } = true;
        public string WarningLevel { get; set; } = "none";
        public int PlanId { get; set; }
        public string PlanTitle { get; set; } = string.Empty;
        public int DeviceLimit { get; set; } = 1;
        public int DevicesUsed { get; set; } = 1;
        public bool HasDedicatedIp { get; set; }
        public string DedicatedIp { get; set; } = string.Empty;
    }
}
