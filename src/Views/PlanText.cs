using System.Collections.Generic;
using Sylavia.Shared;

namespace Sylavia.Views;

/// <summary>What the account page says of the plan: a title and a line of detail.</summary>
public static class PlanText
{
    public static string Title(APIClient.Access access) => access.State switch
    {
        "trial" => L.Get("plan_trial"),
        "paid" => L.Get(access.Subscription is not null ? "plan_subscription" : "plan_pass"),
        _ => L.Get("plan_none"),
    };

    public static string Detail(APIClient.Access access)
    {
        switch (access.State)
        {
            case "trial":
                var lines = new List<string>();
                if (access.TrialEndsAt is { } ends && AccountPages.FormatIsoDate(ends) is { } date)
                    lines.Add(L.Format("plan_trial_ends", date));
                // Some trials are capped by data rather than by time alone.
                if (access.TrialBytesLimit is { } limit)
                    lines.Add(L.Format("plan_trial_data", Size(access.TrialBytesUsed ?? 0), Size(limit)));
                return string.Join("\n", lines);
            case "paid" when access.Subscription is { } subscription:
                // A subscription that won't renew ends with its current period.
                return subscription.PeriodEnd is { } periodEnd && AccountPages.FormatIsoDate(periodEnd) is { } end
                    ? L.Format(subscription.WillRenew ? "plan_renews_on" : "plan_ends_on", end)
                    : "";
            case "paid":
                return (access.PassEndsAt ?? access.PaidUntil) is { } until && AccountPages.FormatIsoDate(until) is { } passEnd
                    ? L.Format("plan_ends_on", passEnd)
                    : "";
            default:
                return L.Get("plan_none_detail");
        }
    }

    /// <summary>Whole megabytes below a gigabyte, tenths of a gigabyte above.</summary>
    private static string Size(long bytes) => bytes >= 1L << 30
        ? $"{bytes / (double)(1L << 30):0.#} GB"
        : $"{bytes / (double)(1L << 20):0} MB";
}
