/*
 * Plain property classes that carry the results of code activation, client configuration, tariff
 * listing, payment creation and order status. Several of them repeat the same expiry, device
 * limit, subscription and mirror fields. Strings and lists start non-null, while Subscription and
 * Vless start null until assigned.
 */
using System.Collections.Generic;

namespace MyVpnWindows
{
    public class ActivateCodeResult
    {
        public int UserId { get; set; }
        public string DeviceToken { get; set; } = string.Empty;
        public string SubscriptionExpiresAt { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to 1 here and in ClientConfigResult, but to 3 in TariffPlanOption.
        /// </summary>
        public int DeviceLimit { get; set; } = 1;
        /// <summary>
        /// There is no initializer, so this stays null unless assigned and readers must check
        /// before use.
        /// </summary>
        public SubscriptionInfo Subscription { get; set; }
        public VlessConfig Vless { get; set; }
        /// <summary>
        /// Starts as an empty list rather than null, so it can be enumerated without a null check.
        /// </summary>
        public List<string> ApiMirrors { get; set; } = new List<string>();
    }

    public class ClientConfigResult
    {
        public int UserId { get; set; }
        public bool SubscriptionActive { get; set; }
        public bool HasDedicatedIp { get; set; }
        public string SubscriptionExpiresAt { get; set; } = string.Empty;
        public int DeviceLimit { get; set; } = 1;
        public SubscriptionInfo Subscription { get; set; }
        public VlessConfig Vless { get; set; }
        public List<string> ApiMirrors { get; set; } = new List<string>();
    }

    public class TariffPlanOption
    {
        public int Id { get; set; }
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public int DeviceLimit { get; set; } = 3;
        public bool IsDedicatedIp { get; set; } = false;
        /// <summary>
        /// Prices are held as decimal strings, not numbers; the defaults agree with PriceFormatted,
        /// "3.30" and "299.00" giving "$3.30 / 299 Р".
        /// </summary>
        public string BasePriceRub { get; set; } = "299.00";
        public string BasePriceUsdt { get; set; } = "3.30";
        public string PriceFormatted { get; set; } = "$3.30 / 299 Р";
        /// <summary>
        /// Maps an integer key to a preformatted price string and starts empty.
        /// </summary>
        public Dictionary<int, string> PeriodFormattedPrices { get; set; } = new Dictionary<int, string>();
    }

    public class ClientTariffsResult
    {
        public SubscriptionInfo Subscription { get; set; }
        public List<TariffPlanOption> Tariffs { get; set; } = new List<TariffPlanOption>();
        /// <summary>
        /// These six method codes remain whenever no other list is assigned.
        /// </summary>
        public List<string> PaymentMethods { get; set; } = new List<string>
        {
            "FREEKASSA", "USDT", "BTC", "ETH", "LTC", "XAUT"
        };
    }

    public class CreatePaymentResult
    {
        public string OrderId { get; set; } = string.Empty;
        public string PaymentUrl { get; set; } = string.Empty;
        public string DirectGatewayUrl { get; set; } = string.Empty;
        public string AmountRub { get; set; } = string.Empty;
        public string AmountUsdt { get; set; } = string.Empty;
    }

    public class OrderStatusResult
    {
        public string OrderId { get; set; } = string.Empty;
        /// <summary>
        /// Lower case: "pending" until the service reports "paid".
        /// </summary>
        public string Status { get; set; } = "pending";
        public string SubscriptionExpiresAt { get; set; } = string.Empty;
        public SubscriptionInfo Subscription { get; set; }
    }
}
