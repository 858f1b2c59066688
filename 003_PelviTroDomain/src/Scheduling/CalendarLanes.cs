namespace PelviTro.Domain.Scheduling;

/// <summary>
/// Pure lane layout for the week calendar: overlapping appointments share a cluster's
/// width equally. When two bookings overlap each gets half the column; a third
/// overlapping both gets a third EACH of the whole width (all sub-columns re-sized,
/// not just the conflict), and once the overlap ends the survivor snaps back to full
/// width. <c>WeekCalendar</c> applies the geometry; this is kept framework-free so the
/// rule is testable without Avalonia.
/// </summary>
public sealed class CalendarLaneItem
{
    public CalendarLaneItem(int startMinutes, int endMinutes, object? tag = null)
    {
        StartMinutes = startMinutes;
        EndMinutes = endMinutes;
        Tag = tag;
    }

    public int StartMinutes { get; }

    public int EndMinutes { get; }

    public object? Tag { get; }

    /// <summary>0-based sub-column inside the cluster.</summary>
    public int Lane { get; internal set; }

    /// <summary>Number of sub-columns its cluster needs (every member gets it).</summary>
    public int Lanes { get; internal set; } = 1;
}

public static class CalendarLanes
{
    /// <summary>
    /// Assigns lanes in place and returns <paramref name="events"/> sorted by start.
    /// <para>
    /// Chained clusters: two events join a cluster when the later one STARTS inside
    /// the earlier one (an exact shared boundary — one ends exactly when the next
    /// begins — is NOT an overlap). Within a cluster, lanes follow the standard
    /// greedy interval-coloring (a later item slots into the leftmost lane whose
    /// previous item already ended), and every member is pinned to the cluster's
    /// max lane count — that is what the re-size means: the newcomer's presence
    /// shrinks the survivor too.
    /// </para>
    /// </summary>
    public static IReadOnlyList<CalendarLaneItem> Layout(IEnumerable<CalendarLaneItem> events)
    {
        // Sorting by end as well as start makes the order stable for equal starts, so the shorter
        // item takes the lower lane.
        var sorted = events
            .OrderBy(i => i.StartMinutes)
            .ThenBy(i => i.EndMinutes)
            .ToList();

        var cluster = new List<CalendarLaneItem>();

        void Flush()
        {
            var laneEnds = new List<int>();
            foreach (var item in cluster)
            {
                int lane = 0;
                while (lane < laneEnds.Count && laneEnds[lane] > item.StartMinutes) lane++;
                item.Lane = lane;
                if (lane == laneEnds.Count) laneEnds.Add(item.EndMinutes);
                else laneEnds[lane] = item.EndMinutes;
            }

            // The floor of 1 keeps Lanes positive. The result is the cluster's peak lane count,
            // not its member count.
            int count = Math.Max(laneEnds.Count, 1);
            foreach (var item in cluster) item.Lanes = count;
            cluster.Clear();
        }

        // -1 lies below every minute, so the first item always starts a cluster.
        int clusterEnd = -1;
        // Example: A 9:00–10:00, B 9:30–10:30, C 10:00–11:00. C starts before the cluster end of
        // 10:30, so all three share one cluster. A and C take lane 0, B takes lane 1, and all
        // three get Lanes = 2.
        foreach (var item in sorted)
        {
            // Only a strict start inside the cluster extends it; touching endpoints split.
            if (cluster.Count > 0 && item.StartMinutes >= clusterEnd)
            {
                Flush();
                clusterEnd = -1;
            }

            cluster.Add(item);
            // The cluster end is the maximum end so far, not the last item's end. A long booking
            // therefore keeps pulling later short ones into its cluster.
            clusterEnd = Math.Max(clusterEnd, item.EndMinutes);
        }
        if (cluster.Count > 0) Flush();

        // These are the caller's own instances with Lane and Lanes set on them. The list is only
        // reordered.
        return sorted;
    }
}
