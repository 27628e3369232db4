/*
 * Turns each request from the session core into a WinUI dialog and maps the user's choice to a
 * UserResponse. AskAsync picks the dialog by the request's case. Host-key cases show labelled,
 * read-only rows, password and passphrase cases use the service's single secret prompt, and
 * keyboard-interactive requests get one input per server field. Any unhandled request, and any
 * dialog not closed with its primary button, yields the shared cancel instance.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using OsTerm.App.Services;
using OsTerm.Application.Sessions;
using OsTerm.Core.Model;
using OsTerm.Localization;

namespace OsTerm.App.Dialogs;

/// <summary>Dialogs the core can ask for through <see cref="IUserInteraction"/>.</summary>
internal static class PromptDialogs {
    /// <summary>Ask about one request by its case, so every case answers itself; a dialog
    /// that was dismissed becomes a cancel.</summary>
    public static async Task<UserResponse> AskAsync(DialogService dialogs, UserRequest request) =>
        request switch {
            UserRequest.UnknownHostKey unknown =>
                await HostKeyAsync(dialogs, Strings.HostKeyUnknownTitle,
                    UiText.Format(Strings.HostKeyUnknownBody, Target(unknown.Host, unknown.Port)),
                    [(Strings.KeyType, unknown.KeyType), (Strings.Fingerprint, unknown.FingerprintSha256)],
                    danger: false),
            UserRequest.ChangedHostKey changed =>
                await HostKeyAsync(dialogs, Strings.HostKeyChangedTitle,
                    UiText.Format(Strings.HostKeyChangedBody, Target(changed.Host, changed.Port)),
                    [
                        (Strings.KeyType, changed.KeyType),
                        (Strings.SavedFingerprint, changed.StoredFingerprint),
                        (Strings.PresentedFingerprint, changed.PresentedFingerprint),
                    ],
                    danger: true),
            UserRequest.PasswordPrompt prompt =>
                await SecretAsync(dialogs, Strings.Password, UiText.Format(Strings.PasswordFor, prompt.Target)),
            UserRequest.PassphrasePrompt prompt =>
                await SecretAsync(dialogs, Strings.Passphrase, UiText.Format(Strings.PassphraseFor, prompt.KeyName)),
            UserRequest.KeyboardInteractivePrompt prompt => await InteractiveAsync(dialogs, prompt),
            _ => UserResponse.Cancel.Instance,
        };

    /// <summary>
    /// The port is left out only when it equals the profile's default SSH port; otherwise a port
    /// such as 2222 gives "host:2222".
    /// </summary>
    private static string Target(string host, int port) =>
        port == ConnectionProfile.DefaultSshPort ? host : $"{host}:{port}";

    private static async Task<UserResponse> HostKeyAsync(DialogService dialogs, string title, string body,
        (string Label, string Value)[] rows, bool danger) {
        // Each row becomes a bold label over a monospaced, selectable value, so a fingerprint can
        // be copied and compared character by character.
        StackPanel content = new() { Spacing = 12, MaxWidth = 520 };
        content.Children.Add(DialogService.Wrapping(body));
        foreach ((string label, string value) in rows) {
            content.Children.Add(new TextBlock { Text = label, FontWeight = FontWeights.SemiBold });
            content.Children.Add(new TextBlock {
                Text = value,
                FontFamily = new FontFamily("Consolas"),
                IsTextSelectionEnabled = true,
                TextWrapping = TextWrapping.Wrap,
            });
        }
        ContentDialog dialog = new() {
            Title = title,
            Content = content,
            PrimaryButtonText = Strings.TrustAndConnect,
            CloseButtonText = Strings.Cancel,
        };
        if (danger) {
            // A changed key is the dangerous answer and never the default one.
            dialog.DefaultButton = ContentDialogButton.Close;
        }

        // Only the primary button trusts the key; the close button or any other result becomes a
        // cancel.
        return await dialogs.ShowAsync(dialog) == ContentDialogResult.Primary
            ? UserResponse.AcceptHostKey.Instance
            : UserResponse.Cancel.Instance;
    }

    private static async Task<UserResponse> SecretAsync(DialogService dialogs, string title, string label) {
        // The prompt starts empty and hides its input. A null result becomes a cancel, while any
        // other string, even an empty one, is sent as a one-item answer list.
        string? value = await dialogs.PromptAsync(title, label, "", secret: true);
        return value is null ? UserResponse.Cancel.Instance : new UserResponse.Answers([value]);
    }

    private static async Task<UserResponse> InteractiveAsync(
        DialogService dialogs, UserRequest.KeyboardInteractivePrompt request) {
        StackPanel content = new() { Spacing = 12, MinWidth = 320 };
        content.Children.Add(DialogService.Wrapping(UiText.Format(Strings.ServerAsks, request.Name)));
        // The server's instruction is shown only when it is not empty.
        if (request.Instruction.Length > 0) {
            content.Children.Add(DialogService.Wrapping(request.Instruction));
        }

        // One reader per field, kept in the order of request.Prompts, so the answers line up with
        // the server's prompts by position.
        List<Func<string>> inputs = [];
        foreach (UserRequest.KeyboardInteractivePrompt.Field field in request.Prompts) {
            // Fields the server marks as not echoed use a PasswordBox, so their text stays hidden.
            if (field.Echo) {
                TextBox box = new() { Header = field.Text };
                content.Children.Add(box);
                inputs.Add(() => box.Text);
            } else {
                PasswordBox box = new() { Header = field.Text };
                content.Children.Add(box);
                inputs.Add(() => box.Password);
            }
        }

        ContentDialog dialog = new() {
            Title = Strings.Authentication,
            Content = content,
            PrimaryButtonText = Strings.Ok,
            CloseButtonText = Strings.Cancel,
        };

        // The readers run only after the dialog closes, so they return the final typed values; a
        // request with no prompts gives an empty answer list.
        return await dialogs.ShowAsync(dialog) != ContentDialogResult.Primary
            ? UserResponse.Cancel.Instance
            : new UserResponse.Answers([.. inputs.Select(read => read())]);
    }
}
