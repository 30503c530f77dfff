/*
 * Session pool counts and totals of queued, processed and in-flight analyses, as GetStats reports.
 */
namespace Models;

public class PoolStats
{
    public int TotalSessions { get; set; }
    public int AvailableSessions { get; set; }
    public long TotalQueued { get; set; }
    public long TotalProcessed { get; set; }
    public long InFlight { get; set; }
}
