/*
 * Chooses the button label, headline and detail text shown for a license state by checking, in
 * order, a suspended plan, a subscribed plan, a trial with an end time, and otherwise a prompt to
 * connect and register. All timestamps are Unix milliseconds, shown in local time, and `access`
 * switches the wording between verified and unverified.
 */
namespace DalvaRo.Licensing;

public sealed record AccessPresentation(string Button, string Title, string Detail)
{
    public static AccessPresentation Create(LicenseState state, long now, bool access, long? accessUntil = null)
    {
        if (state.Plan == "suspended")
            return new("Account needs attention", "ACCESS NEEDS A REVIEW", "Open Account & subscription for support. Saved PC files remain available.");
        if (state.Plan == "subscribed")
        {
            // A supplied accessUntil overrides PaidUntil; zero or less gives the generic one-PC
            // line instead of a date.
            var expiry = accessUntil ?? state.PaidUntil;
            var until = expiry <= 0
                ? "One Windows PC · unlimited Samsung devices."
                : $"{(state.OwnerGranted ? "Granted access" : "Paid access")} through {DateTimeOffset.FromUnixTimeMilliseconds(expiry).ToLocalTime():MMM d, yyyy 'at' HH:mm}{(state.CancelAtEnd ? " · renewal canceled." : " · one Windows PC.")}";
            return new(access ? "Your subscription" : "Refresh subscription", access ? "SUBSCRIPTION ACTIVE" : "CHECK YOUR SUBSCRIPTION", until);
        }
        if (state.TrialEndsAt > 0)
        {
            // Clamped at zero, so an end time in the past counts as an ended trial, not a negative
            // span.
            var remainingMs = Math.Max(0, state.TrialEndsAt - now);
            var endDate = DateTimeOffset.FromUnixTimeMilliseconds(state.TrialEndsAt).ToLocalTime();
            if (remainingMs == 0)
                return new("Trial ended · subscribe", "YOUR 7-DAY TRIAL HAS ENDED", "Subscribe to continue phone operations. Saved PC files and backup restoration remain available.");
            var span = TimeSpan.FromMilliseconds(remainingMs);
            // Rounded up with a floor of 1: with 30 hours left, TotalDays is 1.25, so the button
            // says "2 days left" while the detail says "1d 6h remaining".
            var days = Math.Max(1, (int)Math.Ceiling(span.TotalDays));
            // Under one minute left still shows "1m remaining".
            var remaining = span.TotalDays >= 1 ? $"{(int)span.TotalDays}d {span.Hours}h remaining" : span.TotalHours >= 1 ? $"{(int)span.TotalHours}h {span.Minutes}m remaining" : $"{Math.Max(1, span.Minutes)}m remaining";
            return new($"Trial · {days} {(days == 1 ? "day" : "days")} left", access ? "EVERY FEATURE. YOUR 7-DAY TRIAL." : "CONNECT TO VERIFY YOUR TRIAL", $"{remaining} · ends {endDate:MMM d, yyyy 'at' HH:mm} · no payment card.");
        }
        return new("Check trial & account", "YOUR TRIAL STARTS AT INSTALLATION", "Connect once to register this PC and verify its original seven-day trial. No account or payment card is required.");
    }
}
