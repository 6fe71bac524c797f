/*
 * Lists a recent desk's past sessions, newest first. Each entry becomes a row with its start time,
 * duration text, alias and an "Incoming"/"Outgoing" label taken from WasIncoming.
 */
using System.Linq;
using System.Windows;
using RenvoNex.Models;

namespace RenvoNex.Views.Dialogs;

public partial class DeskHistoryDialog : Window
{
    public DeskHistoryDialog(RecentDeskItem desk)
    {
        InitializeComponent();

        SubtitleText.Text = $"{desk.Alias}  ·  {desk.DisplayId}";

        HistoryList.ItemsSource = desk.History
            .OrderByDescending(h => h.StartedAt)
            .Select(h => new
            {
                h.StartedAt,
                h.DurationText,
                h.Alias,
                Direction = h.WasIncoming ? "Incoming" : "Outgoing"
            })
            .ToList();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
