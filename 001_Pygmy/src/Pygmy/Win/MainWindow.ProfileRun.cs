using Microsoft.Data.SqlClient;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Pygmy.Win;

public sealed partial class MainWindow
{
    private sealed partial class ProfileRunPresenter
    {
        // Markers in cell 16 of a CSV row that holds a row count rather than a task event.
        private const string ProfilingCountSql = "Row count";
        private const string ProfilingExistingCountSql = "Existing row count";

        private void SetRunStatus(int number, string state)
        {
            if (runTabs is not null)
            {
                ((TabViewItem)runTabs.TabItems[number - 1]).Header = $"Run {number} - {state}";
            }
            else
            {
                status.Text = $"Run {number} - {state}";
            }
        }

        /// <summary>A task name that locates the task in the viewer, with its icon; the plain cell when no task has that GUID.</summary>
        internal FrameworkElement CreateTaskLink(TextBlock cell, string sourceGuid)
        {
            var task = profileTasks.FirstOrDefault(item => string.Equals(item.DtsId, sourceGuid, StringComparison.OrdinalIgnoreCase));
            if (task is null)
            {
                return cell;
            }

            cell.Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 15, 111, 204));
            var icon = new Image { Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center };
            _ = LoadTaskIconAsync(task, icon);
            Grid.SetColumn(cell, 1);
            var link = new HyperlinkButton
            {
                Padding = new Thickness(0),
                MinHeight = 0,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Content = new Grid
                {
                    ColumnSpacing = 6,
                    ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) } },
                    Children = { icon, cell }
                }
            };
            ToolTipService.SetToolTip(link, task.ObjectKind == "Package" ? "Locate the package in the viewer" : $"Locate '{cell.Text}' in the viewer");
            link.Click += CreateLocateTaskHandler(sourceGuid);
            return link;
        }

        private static string[] CreateProfilingStatementCsvRow(int runNumber, string? sourcePath, string type, string phase, string? description, long count, string sql, bool existing)
        {
            var row = Enumerable.Repeat(string.Empty, 34).ToArray();
            row[0] = runNumber.ToString(System.Globalization.CultureInfo.InvariantCulture);
            row[1] = type;
            row[2] = sourcePath ?? string.Empty;
            row[3] = description ?? string.Empty;
            row[4] = phase;
            row[6] = sql;
            row[11] = count.ToString(System.Globalization.CultureInfo.InvariantCulture);
            row[16] = existing ? ProfilingExistingCountSql : ProfilingCountSql;
            return row;
        }

        /// <summary>Runs the request's count query on the SQL Server the app is connected to (the catalog connection).</summary>
        private async Task<long> QueryExactRecordCountFromSqlAsync(string sql, string? description, CancellationToken cancellationToken)
        {
            var client = owner._catalogClient
                ?? throw new InvalidOperationException($"Connect to SQL Server (Open from SSIS catalog) to count {description ?? "the rows"}.");
            await using var connection = client.CreateConnection();
            await connection.OpenAsync(cancellationToken);
            await using var command = new SqlCommand(sql, connection);
            return Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken), System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
