using System.Globalization;

public static class CoinHelper
{
    private const decimal CoinsPerRc = 4m;

    /// <summary>
    /// RC amounts are kept as coins, four to one RC: 80 coins show as "20.0", 21 as "5.25".
    /// </summary>
    public static string FormatString(int coins)
    {
        return (coins / CoinsPerRc).ToString("0.0#", CultureInfo.InvariantCulture);
    }
}
