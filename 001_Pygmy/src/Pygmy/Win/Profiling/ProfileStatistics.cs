/*
 * Holds per-run throughput and buffer figures and merges several runs into one. Aggregate sums
 * Seconds, weights each rate by its run's seconds, and keeps a buffer figure only when every run
 * agrees.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pygmy.Win.Profiling;

internal sealed record ProfileStatistics(
    double? InboundRowsPerSecond = null,
    double? OutboundRowsPerSecond = null,
    double? RowsPerBuffer = null,
    double? EstimatedBytesPerRow = null,
    double? InboundKBPerSecond = null,
    double? OutboundKBPerSecond = null,
    double Seconds = 0,
    double? DefaultRowsPerBuffer = null)
{
    public static ProfileStatistics Aggregate(IEnumerable<ProfileStatistics> values)
    {
        var items = values.ToArray();
        var seconds = items.Sum(item => item.Seconds);
        double? Rate(Func<ProfileStatistics, double?> select)
        {
            // Null when total time is zero or less, or when any run lacks this rate, so empty
            // input gives null rates.
            if (seconds <= 0 || !items.All(item => select(item).HasValue))
            {
                return null;
            }

            // Time-weighted mean: 100 rows/s over 2 s and 400 rows/s over 1 s give (200 + 400) / 3
            // = 200.
            return items.Sum(item => select(item)!.Value * item.Seconds) / seconds;
        }

        double? Common(Func<ProfileStatistics, double?> select)
        {
            // Distinct counts null as a value, so one missing figure among others gives null, as
            // does empty input.
            var distinct = items.Select(select).Distinct().ToArray();
            return distinct.Length == 1 ? distinct[0] : null;
        }

        return new ProfileStatistics(
            Rate(item => item.InboundRowsPerSecond),
            Rate(item => item.OutboundRowsPerSecond),
            Common(item => item.RowsPerBuffer),
            Common(item => item.EstimatedBytesPerRow),
            Rate(item => item.InboundKBPerSecond),
            Rate(item => item.OutboundKBPerSecond),
            seconds,
            Common(item => item.DefaultRowsPerBuffer));
    }
}
