/*
 * Fixed licensing terms: the service address and path, from which the token issuer is built, plus
 * the audience, trial length, prices, currency, tax mode and PC limit.
 */
namespace DalvaRo.Licensing;

public static class ProductTerms
{
    public const string Application = "dalvaro";
    public const string ServiceOrigin = "https://messenger.vendor.example";
    public const string ServicePrefix = "/samsung-sync";
    public const string Audience = Application + "-windows";
    public const string Issuer = ServiceOrigin + ServicePrefix;
    public const int TrialDays = 7;
    /// <summary>
    /// Prices are in cents of Currency, so 499 is 4.99 and 4499 is 44.99.
    /// </summary>
    public const int MonthlyCents = 499;
    public const int YearlyCents = 4499;
    public const int WindowsPcLimit = 1;
    public const string Currency = "usd";
    public const string TaxBehavior = "inclusive";
}
