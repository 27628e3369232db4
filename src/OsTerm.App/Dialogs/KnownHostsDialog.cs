/*
 * Shows the known-host entries from a store in a dialog, each with its key type, fingerprint and a
 * Remove button. A local Reload rebuilds the whole list from the store. It runs once before the
 * dialog opens and again after each removal.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using OsTerm.App.Services;
using OsTerm.Core.Ports;
using OsTerm.Localization;

namespace OsTerm.App.Dialogs;

/// <summary>既知ホスト一覧: 削除による再信頼を提供する。</summary>
internal static class KnownHostsDialog
{
    public static async Task ShowAsync(IKnownHostStore store, DialogService dialogs)
    {
        var list = new StackPanel { Spacing = 6, MinWidth = 440 };

        // Captures list and store; each call clears and rebuilds every row, so no per-row state is
        // kept between calls.
        void Reload()
        {
            list.Children.Clear();
            var hosts = store.GetAll();
            if (hosts.Count == 0)
                list.Children.Add(new TextBlock { Text = Strings.NoKnownHosts, Opacity = 0.7 });
            // Rows are ordered by Host, ignoring case, while each row displays HostKey as its
            // title.
            foreach (var host in hosts.OrderBy(h => h.Host, StringComparer.OrdinalIgnoreCase))
            {
                var row = new Grid { ColumnSpacing = 4 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = Microsoft.UI.Xaml.GridLength.Auto });
                var text = new StackPanel();
                text.Children.Add(new TextBlock { Text = host.HostKey, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
                text.Children.Add(new TextBlock
                {
                    Text = $"{host.KeyType} {host.FingerprintSha256}",
                    FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Consolas"),
                    FontSize = 12,
                    Opacity = 0.7,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                });
                row.Children.Add(text);
                var remove = new Button { Content = Strings.Remove };
                Grid.SetColumn(remove, 1);
                remove.Click += async (_, _) =>
                {
                    // Deletes by Id, then rereads the store, so the row disappears only after the
                    // store call completes.
                    await store.DeleteAsync(host.Id);
                    Reload();
                };
                row.Children.Add(remove);
                list.Children.Add(row);
            }
        }

        Reload();
        await dialogs.ShowAsync(new ContentDialog
        {
            Title = Strings.KnownHosts,
            Content = new ScrollViewer { Content = list, MaxHeight = 420 },
            CloseButtonText = Strings.Close,
        });
    }
}
