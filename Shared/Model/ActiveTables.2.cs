namespace Shared.Model;

/// <summary>
/// The tables that are actively synced.
/// </summary>
public static class ActiveTables
{
    /// <summary>
    /// Hour of the day for the nightly verify run.
    /// </summary>
    public const int NightlyVerifyHour = 2;

    /// <summary>
    /// Table numbers that get the active verify schedule; anything not listed falls back to the
    /// inactive lookback.
    /// </summary>
    public static readonly IReadOnlySet<int> TableIds = new HashSet<int>
    {
        36,   // Sales Header
        37,   // Sales Line
        7320, // Warehouse Shipment Header
        7321, // Warehouse Shipment Line
    };

    public static readonly TimeSpan VerifyInterval = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Active tables only look back three hours, while other tables look back 48 hours.
    /// </summary>
    public static readonly TimeSpan ActiveLookback = TimeSpan.FromHours(3);
    public static readonly TimeSpan InactiveLookback = TimeSpan.FromHours(48);

    public static bool IsActive(int tableId) => TableIds.Contains(tableId);
}
