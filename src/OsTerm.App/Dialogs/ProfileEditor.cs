/*
 * Builds and runs a modal dialog that creates or edits a connection profile. The static entry
 * point makes an instance, fills hand-built controls from the existing profile or from a blank one
 * using password auth, and shows them in a scrolling dialog. On Save, the controls are read back
 * into a profile record, validated, and only then passed to the profile service together with
 * secret updates taken from the password and passphrase boxes. Invalid input keeps the dialog open
 * with a message. The result is the saved profile, or null when the dialog closes without a
 * successful save.
 */
using System.Linq;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using OsTerm.App.Services;
using OsTerm.Application.Services;
using OsTerm.Core.Model;
using Strings = OsTerm.Localization.Strings;

namespace OsTerm.App.Dialogs;

/// <summary>接続プロファイルを新規作成・編集するダイアログ。</summary>
internal sealed class ProfileEditor
{
    /// <summary>表示名(Strings をリソースから引くのでバインドを噛ませず、読んだ時点の文字列を選択肢に載せる)。</summary>
    private sealed record AuthChoice(string Label, Type Kind)
    {
        /// <summary>
        /// The combo box shows these items through ToString, because they are added as plain
        /// objects with no template.
        /// </summary>
        public override string ToString() => Label;
    }

    /// <summary>読んだ時点の鍵を、名前とアルゴリズムの表示にしたもの。</summary>
    private sealed record KeyChoice(SshKey Key)
    {
        public override string ToString() => $"{Key.Name} ({Key.Algorithm})";
    }

    /// <summary>踏み台の候補として読んだプロファイルを、名前と接続先の表示にしたもの。</summary>
    private sealed record ProfileChoice(ConnectionProfile Profile)
    {
        public override string ToString() => Profile.Name + " — " + Profile.DisplayTarget;
    }

    /// <summary>色スキームを表示名で見せるもの。</summary>
    private sealed record SchemeChoice(TerminalColorScheme Scheme)
    {
        public override string ToString() => Scheme.DisplayName;
    }

    /// <summary>
    /// Fill selects the entry whose Kind equals the profile's auth type using First, so each auth
    /// type a profile can carry must appear here or First throws.
    /// </summary>
    private static readonly AuthChoice[] AuthChoices =
    [
        new(Strings.AuthPassword, typeof(AuthMethod.Password)),
        new(Strings.AuthKey, typeof(AuthMethod.PublicKey)),
        new(Strings.AuthInteractive, typeof(AuthMethod.KeyboardInteractive)),
        new(Strings.AuthAsk, typeof(AuthMethod.AskEveryTime)),
    ];

    private readonly AppServices _services;
    private readonly DialogService _dialogs;
    /// <summary>
    /// Null means a new profile: it picks the dialog title and the base record that Build copies.
    /// </summary>
    private readonly ConnectionProfile? _existing;

    private readonly TextBox _name = new() { Header = Strings.Name };
    private readonly TextBox _host = new() { Header = Strings.Host };
    private readonly NumberBox _port = new() { Header = Strings.Port, Minimum = ConnectionProfile.MinPort, Maximum = ConnectionProfile.MaxPort, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline };
    private readonly TextBox _user = new() { Header = Strings.Username };
    private readonly ComboBox _auth = new() { Header = Strings.Authentication, HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly PasswordBox _password = new() { Header = Strings.Password };
    private readonly ComboBox _key = new() { Header = Strings.Key, HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly PasswordBox _passphrase = new() { Header = Strings.Passphrase, PlaceholderText = Strings.PassphraseHint };
    /// <summary>
    /// Both forget boxes stay collapsed unless Fill finds a stored secret for the matching auth
    /// kind.
    /// </summary>
    private readonly CheckBox _forgetPassword = new() { Content = Strings.ForgetPassword, Visibility = Visibility.Collapsed };
    private readonly CheckBox _forgetPassphrase = new() { Content = Strings.ForgetPassphrase, Visibility = Visibility.Collapsed };
    private readonly TextBox _group = new() { Header = Strings.Group };
    private readonly TextBox _startup = new() { Header = Strings.StartupCommand };
    private readonly ComboBox _scheme = new() { Header = Strings.ColorScheme, HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly NumberBox _fontSize = new() { Header = Strings.FontSize, Minimum = ConnectionProfile.MinFontSize, Maximum = ConnectionProfile.MaxFontSize, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline };
    /// <summary>
    /// Multiple selection lets several jump hosts be picked; Build reads them in selection order.
    /// </summary>
    private readonly ListView _jumps = new() { Header = Strings.JumpHosts, SelectionMode = ListViewSelectionMode.Multiple, MaxHeight = 140 };
    private readonly NumberBox _keepAlive = new() { Header = Strings.KeepAlive, Minimum = 0, Maximum = ConnectionProfile.MaxKeepAliveSeconds };
    private readonly NumberBox _timeout = new() { Header = Strings.ConnectTimeout, Minimum = ConnectionProfile.MinConnectTimeoutSeconds, Maximum = ConnectionProfile.MaxConnectTimeoutSeconds };
    private readonly CheckBox _keepTab = new() { Content = Strings.KeepTabOnDisconnect };
    private readonly StackPanel _forwards = new() { Spacing = 6 };
    private readonly TextBlock _error = new() { Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.IndianRed), TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Build reads forward rows from this list, not from the panel's children, so adding and
    /// removing a row must update both together.
    /// </summary>
    private readonly List<(ComboBox Kind, TextBox BindHost, NumberBox BindPort, TextBox TargetHost, NumberBox TargetPort, Grid Row)> _forwardRows = [];

    private ProfileEditor(AppServices services, DialogService dialogs, ConnectionProfile? existing)
    {
        _services = services;
        _dialogs = dialogs;
        _existing = existing;
    }

    /// <summary>
    /// Completes with the saved profile, or null if the user cancels or closes the dialog.
    /// </summary>
    public static Task<ConnectionProfile?> ShowAsync(AppServices services, DialogService dialogs, ConnectionProfile? existing)
        => new ProfileEditor(services, dialogs, existing).RunAsync();

    private async Task<ConnectionProfile?> RunAsync()
    {
        Fill();
        var dialog = new ContentDialog { Title = _existing is null ? Strings.NewConnection : Strings.EditConnection };
        // MaxHeight だけでは ContentDialog が子を高さいっぱいに伸ばしたまま残りが画面を突き抜ける。
        // スクロール枠を噛ませて、中身はその表示域に収める。幅は ScrollViewer が縦スクロールバーの分だけ余らせるので、外で持つ。
        dialog.Content = new ScrollViewer { Content = Layout(), MaxHeight = 620 };
        dialog.PrimaryButtonText = Strings.Save;
        dialog.CloseButtonText = Strings.Cancel;

        // Only the Save handler sets this, after SaveAsync succeeds, so Cancel leaves it null.
        ConnectionProfile? saved = null;
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            // The deferral holds the dialog open while SaveAsync is awaited; the finally completes
            // it even when Build, validation or saving throws.
            var deferral = args.GetDeferral();
            try
            {
                var candidate = Build();
                var problem = ProfileService.Validate(candidate);
                // On any problem, setting Cancel before the deferral completes keeps the dialog
                // open, and the message appears in the error text under the group field.
                if (problem != ProfileProblem.None)
                {
                    // Any problem other than MissingUsername shows the host message.
                    _error.Text = problem == ProfileProblem.MissingUsername ? Strings.ValidationUsername : Strings.ValidationHost;
                    args.Cancel = true;
                    return;
                }
                // The profile built here carries an empty password, and secrets travel separately
                // as updates. Both updates are sent whatever auth kind is chosen.
                saved = await _services.ProfileService.SaveAsync(candidate, Update(_password, _forgetPassword), Update(_passphrase, _forgetPassphrase));
            }
            finally
            {
                deferral.Complete();
            }
        };

        // Returns after the dialog closes. By then the Save handler has finished, so saved holds
        // its final value.
        await _dialogs.ShowAsync(dialog);
        return saved;
    }

    private void Fill()
    {
        // A blank profile uses password auth so that the auth lookup below finds a match and the
        // password field starts visible.
        var p = _existing ?? new ConnectionProfile { Name = "", Host = "", Username = "", Auth = new AuthMethod.Password("") };
        _name.Text = p.Name;
        _host.Text = p.Host;
        _port.Value = p.Port;
        _user.Text = p.Username;
        _group.Text = p.Group;
        _startup.Text = p.StartupCommand;
        _fontSize.Value = p.FontSize;
        _keepAlive.Value = p.KeepAliveSeconds;
        _timeout.Value = p.ConnectTimeoutSeconds;
        _keepTab.IsChecked = p.KeepTabOnDisconnect;

        foreach (var choice in AuthChoices)
        {
            _auth.Items.Add(choice);
        }

        _auth.SelectedItem = AuthChoices.First(c => c.Kind == p.Auth.GetType());
        // The handler is attached after the initial selection is set, so UpdateAuthFields is
        // called explicitly at the end of Fill to set the first visibility.
        _auth.SelectionChanged += (_, _) => UpdateAuthFields();

        // With a stored password reference, the hint tells the user a blank box keeps it, and the
        // forget option is offered. Update reads exactly these two controls.
        if (p.Auth is AuthMethod.Password { SecretRef: { Length: > 0 } })
        {
            _password.PlaceholderText = Strings.PasswordKeepHint;
            _forgetPassword.Visibility = Visibility.Visible;
        }

        if (p.Auth is AuthMethod.PublicKey { PassphraseRef: not null })
        {
            _forgetPassphrase.Visibility = Visibility.Visible;
        }

        var keys = _services.KeyService.GetAll();
        foreach (var key in keys)
        {
            _key.Items.Add(new KeyChoice(key));
        }

        // With no keys, the placeholder explains the empty list, and PublicKey cannot be saved
        // with a key; see Build.
        if (keys.Count == 0)
        {
            _key.PlaceholderText = Strings.NoKeys;
        }

        // Gives null, and so no selection, when the auth is not PublicKey or when its key id
        // matches no listed key.
        _key.SelectedItem = _key.Items.OfType<KeyChoice>().FirstOrDefault(k => p.Auth is AuthMethod.PublicKey pk && pk.KeyId == k.Key.Id);

        foreach (var scheme in BuiltInSchemes.All)
        {
            _scheme.Items.Add(new SchemeChoice(scheme));
        }

        // The match uses the Id that ById returns, so that id must belong to a scheme in All or
        // First throws.
        _scheme.SelectedItem = _scheme.Items.OfType<SchemeChoice>().First(s => s.Scheme.Id == BuiltInSchemes.ById(p.ColorSchemeId).Id);

        // Leaves out the profile being edited so it cannot be offered as its own jump host. Saved
        // jump-host ids that match no listed profile are dropped on save, since Build rebuilds the
        // list from the selection.
        var others = _services.ProfileService.List("").Where(o => o.Id != p.Id);
        foreach (var other in others)
        {
            var choice = new ProfileChoice(other);
            _jumps.Items.Add(choice);
            if (p.JumpHostIds.Contains(other.Id))
            {
                _jumps.SelectedItems.Add(choice);
            }
        }

        foreach (var rule in p.PortForwards)
        {
            AddForwardRow(rule);
        }

        UpdateAuthFields();
    }

    private void UpdateAuthFields()
    {
        // With no selection the type is null, and the password, key and passphrase fields all
        // collapse.
        var type = (_auth.SelectedItem as AuthChoice)?.Kind;
        // Only visibility changes here; values typed into hidden boxes stay and are still read by
        // Build and Update.
        _password.Visibility = type == typeof(AuthMethod.Password) ? Visibility.Visible : Visibility.Collapsed;
        var key = type == typeof(AuthMethod.PublicKey) ? Visibility.Visible : Visibility.Collapsed;
        _key.Visibility = key;
        _passphrase.Visibility = key;
    }

    private StackPanel Layout()
    {
        // Main fields sit at the top with the error text after Group, and everything else sits in
        // a collapsible Advanced section.
        var root = new StackPanel { Spacing = 10, MinWidth = 420 };
        var hostRow = new Grid { ColumnSpacing = 8 };
        hostRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The port gets a fixed 110-pixel column and the host takes the remaining width.
        hostRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        hostRow.Children.Add(_host);
        Grid.SetColumn(_port, 1);
        hostRow.Children.Add(_port);

        foreach (var element in new UIElement[] { _name, hostRow, _user, _auth, _password, _forgetPassword, _key, _passphrase, _forgetPassphrase, _group, _error })
        {
            root.Children.Add(element);
        }

        var advanced = new StackPanel { Spacing = 10 };
        var addForward = new Button { Content = Strings.AddForward };
        // Passing null adds an empty Local row with the loopback bind host.
        addForward.Click += (_, _) => AddForwardRow(null);
        foreach (var element in new UIElement[]
                 {
                     _startup, _scheme, _fontSize, _jumps, _keepAlive, _timeout, _keepTab,
                     new TextBlock { Text = Strings.PortForwards, FontWeight = FontWeights.SemiBold },
                     _forwards, addForward,
                 })
        {
            advanced.Children.Add(element);
        }

        // Expander の中身を親の幅いっぱいに伸ばす。
        root.Children.Add(new Expander { Header = Strings.Advanced, Content = advanced, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch });
        return root;
    }

    private ConnectionProfile Build()
    {
        var type = (_auth.SelectedItem as AuthChoice)?.Kind;
        // If PublicKey is chosen but no key is selected, the key test fails, KeyboardInteractive
        // does not match, and the result falls through to AskEveryTime.
        var auth = type == typeof(AuthMethod.Password) ? (AuthMethod)new AuthMethod.Password("")
            : type == typeof(AuthMethod.PublicKey) && _key.SelectedItem is KeyChoice key ? new AuthMethod.PublicKey(key.Key.Id)
            : type == typeof(AuthMethod.KeyboardInteractive) ? AuthMethod.KeyboardInteractive.Instance
            : AuthMethod.AskEveryTime.Instance;

        // Copying the existing record with a with-expression carries over members this dialog does
        // not edit, such as the Id.
        var profile = _existing ?? new ConnectionProfile { Name = "", Host = "", Username = "", Auth = auth };
        // Name, host and username are kept untrimmed for validation. For each forward row, a blank
        // bind host becomes loopback, an empty port becomes 0, and rows that are not IsComplete
        // are silently left out of the profile while staying on screen.
        return profile with
        {
            Name = _name.Text,
            Host = _host.Text,
            Port = ToInt(_port.Value, ConnectionProfile.DefaultSshPort),
            Username = _user.Text,
            Auth = auth,
            Group = _group.Text.Trim(),
            StartupCommand = _startup.Text.Trim(),
            ColorSchemeId = (_scheme.SelectedItem as SchemeChoice)?.Scheme.Id ?? BuiltInSchemes.Default.Id,
            FontSize = ToInt(_fontSize.Value, ConnectionProfile.DefaultFontSize),
            JumpHostIds = [.. _jumps.SelectedItems.OfType<ProfileChoice>().Select(c => c.Profile.Id)],
            KeepAliveSeconds = ToInt(_keepAlive.Value, ConnectionProfile.DefaultKeepAliveSeconds),
            ConnectTimeoutSeconds = ToInt(_timeout.Value, ConnectionProfile.DefaultConnectTimeoutSeconds),
            KeepTabOnDisconnect = _keepTab.IsChecked == true,
            PortForwards =
            [
                .. _forwardRows
                    .Select(r => new PortForwardRule
                    {
                        // ComboBox は未選択のとき -1 を返すので、既定の種類へ直す。
                        Kind = (PortForwardKind)Math.Max(0, r.Kind.SelectedIndex),
                        BindHost = r.BindHost.Text.Trim().Length > 0 ? r.BindHost.Text.Trim() : PortForwardRule.Loopback,
                        BindPort = ToInt(r.BindPort.Value, 0),
                        TargetHost = r.TargetHost.Text.Trim(),
                        TargetPort = ToInt(r.TargetPort.Value, 0),
                    })
                    .Where(r => r.IsComplete),
            ],
        };
    }

    /// <summary>行を 1 本追加する(種類、送り先ホスト/ポート、待ち受けホスト/ポート、削除)。rule が無い時は空の行。</summary>
    private void AddForwardRow(PortForwardRule? rule)
    {
        // Items are added in the PortForwardKind order, because SelectedIndex is cast to and from
        // that enum.
        var kind = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        kind.Items.Add(Strings.ForwardLocal);
        kind.Items.Add(Strings.ForwardRemote);
        kind.Items.Add(Strings.ForwardDynamic);
        kind.SelectedIndex = rule is null ? 0 : (int)rule.Kind;

        var targetHost = new TextBox { Header = Strings.TargetHost, Text = rule?.TargetHost ?? "", HorizontalAlignment = HorizontalAlignment.Stretch };
        var targetPort = new NumberBox { Header = Strings.TargetPort, Value = rule?.TargetPort ?? 0, Minimum = 0, Maximum = ConnectionProfile.MaxPort, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline };
        var bindHost = new TextBox { Header = Strings.BindAddress, Text = rule?.BindHost ?? PortForwardRule.Loopback, HorizontalAlignment = HorizontalAlignment.Stretch };
        var bindPort = new NumberBox { Header = Strings.Port, Value = rule?.BindPort ?? 0, Minimum = 0, Maximum = ConnectionProfile.MaxPort, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline };

        var row = new Grid { ColumnSpacing = 8 };
        // Five equal star columns hold the row's fields, and a sixth Auto column holds the remove
        // button.
        for (var i = 0; i < 5; i++)
        {
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        void Place(FrameworkElement element, int r, int c)
        {
            Grid.SetRow(element, r);
            Grid.SetColumn(element, c);
            row.Children.Add(element);
        }

        Place(kind, 0, 0);
        Place(targetHost, 0, 1);
        Place(targetPort, 0, 2);
        Place(bindHost, 0, 3);
        Place(bindPort, 0, 4);

        // The same tuple instance is captured by the remove handler and stored in the list, so
        // List.Remove finds it by value equality.
        var entry = (kind, bindHost, bindPort, targetHost, targetPort, row);
        var remove = new Button { Content = Strings.Remove, VerticalAlignment = VerticalAlignment.Center };
        remove.Click += (_, _) =>
        {
            _forwards.Children.Remove(row);
            _forwardRows.Remove(entry);
        };
        Place(remove, 0, 5);

        // 動的は接続先を SOCKS のクライアントが決めるので、送り先(TargetHost/TargetPort)を使わない。行から隠して迷わせない。
        void ApplyKind()
        {
            // Hiding the target fields keeps their values; Build still reads them, and the rule's
            // completeness check decides what counts.
            var dynamic = kind.SelectedIndex == (int)PortForwardKind.Dynamic;
            targetHost.Visibility = dynamic ? Visibility.Collapsed : Visibility.Visible;
            targetPort.Visibility = targetHost.Visibility;
        }

        kind.SelectionChanged += (_, _) => ApplyKind();
        // Runs once so a row loaded as Dynamic starts with its target fields hidden.
        ApplyKind();
        _forwardRows.Add(entry);
        _forwards.Children.Add(row);
    }

    /// <summary>
    /// Text in the box always wins. An empty box becomes Clear when forget is checked, otherwise
    /// Keep, so an unchecked or hidden forget box keeps any stored secret.
    /// </summary>
    private static SecretUpdate Update(PasswordBox box, CheckBox forget)
    {
        if (box.Password.Length > 0)
        {
            return new SecretUpdate.Replace(box.Password);
        }

        return forget.IsChecked == true ? SecretUpdate.Clear.Instance : SecretUpdate.Keep.Instance;
    }

    /// <summary>
    /// An empty NumberBox reports NaN, which gives the fallback. Otherwise Math.Round uses banker's
    /// rounding, so 22.6 gives 23 and 2.5 gives 2.
    /// </summary>
    private static int ToInt(double value, int fallback) => double.IsNaN(value) ? fallback : (int)Math.Round(value);
}
