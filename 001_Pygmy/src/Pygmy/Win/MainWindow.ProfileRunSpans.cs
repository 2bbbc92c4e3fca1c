/*
 * Helpers for the profile run views: one keeps a row panel filling its scroll viewer, one filters
 * spans to successful runs, and one formats one run's total span time within a group.
 */
using Microsoft.UI.Xaml.Controls;

namespace Pygmy.Win;

public sealed partial class MainWindow
{
   static void KeepRowsFillingScroll(StackPanel rows, ScrollViewer scroll)
   {
      // The width tracks the viewer minus 16 but never drops below 756; for example, 1000 gives
      // 984 and 600 gives 756.
      void UpdateRowsWidth() => rows.Width = Math.Max(756, scroll.ActualWidth - 16);
      scroll.Loaded += (sender, e) => UpdateRowsWidth();
      scroll.SizeChanged += (sender, e) => UpdateRowsWidth();
   }

   /// <summary>
   /// A span counts only if its run exited with 0 and was not canceled.
   /// </summary>
   static Func<(int Number, ProfileSpan Span), bool> IsSuccessfulRunSpan(
      IReadOnlyList<ProfileRun> completedRuns) =>
      item => completedRuns.Any(run =>
         run.Number == item.Number && run.Result.ExitCode == 0 && !run.Result.Canceled);

   static string FormatRunSpans(IGrouping<string, (int Number, ProfileSpan Span)> group, int number)
   {
      List<ProfileSpan> spans = group
         .Where(item => item.Number == number)
         .Select(item => item.Span)
         .ToList();
      if (spans.Count == 0)
         return "Not run";
      // One span without a duration makes the whole total unknown.
      if (spans.Any(span => !span.Duration.HasValue))
         return "Incomplete";
      string total = FormatProfileDuration(
         TimeSpan.FromTicks(spans.Sum(span => span.Duration!.Value.Ticks)));
      // Repeated spans are summed. For example, three spans show the total followed by "(x3)".
      return spans.Count <= 1 ? total : $"{total} (x{spans.Count})";
   }
}
