using System.Runtime.InteropServices;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace OsTerm.App.Services;

/// <summary>
/// OS-level integrations resolved against an owning window: the user clipboard, the system
/// file pickers (bound to the window's handle), toasts and external link handling.
/// </summary>
internal sealed class DesktopServices
{
    private readonly Microsoft.UI.Xaml.Window _window;

    public DesktopServices(Microsoft.UI.Xaml.Window window) => _window = window;

    /// <summary>Writes text to the clipboard.</summary>
    public static void CopyText(string text)
    {
        var package = new DataPackage();
        package.SetText(text);
        Clipboard.SetContent(package);
    }

    /// <summary>Reads text from the clipboard, or null when it holds no text.</summary>
    public static async Task<string?> ReadTextAsync()
    {
        // Reads the system clipboard at call time, so the result reflects whatever was copied
        // last.
        var content = Clipboard.GetContent();
        // Text is fetched only when the text format is present, so non-text content yields null.
        return content.Contains(StandardDataFormats.Text) ? await content.GetTextAsync() : null;
    }

    /// <summary>
    /// Set only after Register returns, so a failed registration is retried on the next Notify.
    /// </summary>
    private bool _notificationsRegistered;

    /// <summary>
    /// Raises a toast. COM failures never take the app down — a missing registration or an
    /// un-packaged context just stays silent.
    /// </summary>
    public void Notify(string title, string body)
    {
        try
        {
            if (!_notificationsRegistered)
            {
                Microsoft.Windows.AppNotifications.AppNotificationManager.Default.Register();
                _notificationsRegistered = true;
            }
            var builder = new Microsoft.Windows.AppNotifications.Builder.AppNotificationBuilder()
                .AddText(Trim(title.Length > 0 ? title : "OSTerm", 100));
            // An empty body adds no second line. Longer bodies are cut at 300 characters.
            if (body.Length > 0) builder.AddText(Trim(body, 300));
            Microsoft.Windows.AppNotifications.AppNotificationManager.Default.Show(builder.BuildNotification());
        }
        catch (COMException) { /* toasts are a convenience, never a requirement */ }
    }

    /// <summary>
    /// A string exactly max characters long is returned unchanged. Only longer ones gain the
    /// ellipsis.
    /// </summary>
    private static string Trim(string text, int max) => text.Length > max ? text[..max] + "…" : text;

    /// <summary>A file-open picker already bound to the window.</summary>
    public async Task<StorageFile?> PickOpenFileAsync(params string[] extensions)
    {
        var picker = new FileOpenPicker { SuggestedStartLocation = PickerLocationId.DocumentsLibrary };
        // With no extensions given, "*" is used so the filter is never empty and every file type
        // is allowed.
        foreach (var extension in extensions.Length == 0 ? ["*"] : extensions)
            picker.FileTypeFilter.Add(extension);
        // The picker is bound to the window handle before it is shown. Desktop WinUI pickers need
        // this step.
        InitializeWithWindow(picker);
        return await picker.PickSingleFileAsync();
    }

    /// <summary>A file-save picker with the given default name and type.</summary>
    public async Task<StorageFile?> PickSaveFileAsync(string suggestedName, string typeLabel, string extension)
    {
        var picker = new FileSavePicker { SuggestedStartLocation = PickerLocationId.DocumentsLibrary, SuggestedFileName = suggestedName };
        picker.FileTypeChoices.Add(typeLabel, [extension]);
        InitializeWithWindow(picker);
        return await picker.PickSaveFileAsync();
    }

    /// <summary>
    /// Only web links and mail are ever opened here — no other scheme from second-hand text
    /// may launch anything. The rule lives in one validated choke point.
    /// </summary>
    public static bool IsSafeLink(string uri) =>
        Uri.TryCreate(uri, UriKind.Absolute, out var parsed)
        && (parsed.Scheme == Uri.UriSchemeHttp || parsed.Scheme == Uri.UriSchemeHttps || parsed.Scheme == Uri.UriSchemeMailto);

    public static async Task OpenLinkAsync(Uri uri)
    {
        // Any scheme outside http, https and mailto returns without launching or reporting
        // anything.
        if (IsSafeLink(uri.AbsoluteUri)) await Windows.System.Launcher.LaunchUriAsync(uri);
    }

    private void InitializeWithWindow(object picker) =>
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(_window));
}
