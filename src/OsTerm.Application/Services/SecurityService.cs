using OsTerm.Core.Ports;

namespace OsTerm.Application.Services;

/// <summary>
/// The Tools-tab security flows: change the master password, back up the vault, restore a backup. These
/// use the vault and archive primitives (<see cref="IVault.SetMasterPasswordAsync"/>,
/// <see cref="IBackupArchive.ExportAsync"/>).
///
/// <para>Changing the password and exporting a backup first re-verify the master password. When no
/// master password is set, the check passes.</para>
/// </summary>
public sealed class SecurityService
{
    private readonly IVault vault;
    private readonly IBackupArchive archive;
    private readonly SettingsService settings;

    /// <summary>The floor for a *new* master password and for a backup password.</summary>
    public const int MinPasswordLength = 8;

    public SecurityService(IVault vault, IBackupArchive archive, SettingsService settings)
    {
        this.vault = vault;
        this.archive = archive;
        this.settings = settings;
    }

    /// <summary>Whether the vault is protected by a master password.</summary>
    public bool HasMasterPassword => vault.HasMasterPassword;

    /// <summary>Whether <paramref name="password"/> meets the floor for a new master password.</summary>
    public static bool IsAcceptablePassword(string password) => password.Length >= MinPasswordLength;

    /// <summary>Changes the master password; <c>null</c> removes it (protection off). False when
    /// <paramref name="currentPassword"/> is wrong, or the new password is shorter than
    /// <see cref="MinPasswordLength"/>.</summary>
    public async Task<bool> ChangeMasterPasswordAsync(string currentPassword, string? newPassword, CancellationToken cancellationToken)
    {
        // The length check runs before verification, so a too-short new password is refused
        // without asking the vault. Null skips the check because null turns protection off.
        if (newPassword is not null && !IsAcceptablePassword(newPassword))
        {
            return false;
        }

        // With no master password set this passes whatever currentPassword holds, so anyone can
        // set the first password.
        if (await VerifyAsync(currentPassword, cancellationToken).ConfigureAwait(false) is false)
        {
            return false;
        }

        await vault.SetMasterPasswordAsync(newPassword, cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>Writes an encrypted backup sealed with <paramref name="backupPassword"/>; false when the
    /// backup password is shorter than <see cref="MinPasswordLength"/> or the current password is wrong.</summary>
    public async Task<bool> ExportBackupAsync(
        string? currentPassword,
        Stream destination,
        string backupPassword,
        CancellationToken cancellationToken)
    {
        // Only the backup password has a floor here. A null currentPassword is acceptable when no
        // master password is set.
        if (!IsAcceptablePassword(backupPassword))
        {
            return false;
        }

        if (await VerifyAsync(currentPassword, cancellationToken).ConfigureAwait(false) is false)
        {
            return false;
        }

        await archive.ExportAsync(destination, backupPassword, cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Restores an encrypted backup over this data directory, replacing everything. <c>confirm</c> is
    /// handed to the archive, which asks it before the restore goes ahead.
    /// </summary>
    public async Task<BackupImportResult> ImportBackupAsync(
        Stream source,
        string password,
        Func<BackupSummary, Task<bool>> confirm,
        CancellationToken cancellationToken)
    {
        var result = await archive.ImportAsync(source, password, confirm, cancellationToken).ConfigureAwait(false);
        if (result == BackupImportResult.Imported)
        {
            // The restore replaced the settings; listeners must reload them.
            settings.NotifyChanged();
        }

        return result;
    }

    /// <summary>
    /// A null currentPassword fails without calling the vault when a master password exists. With
    /// no master password, every input passes, including null.
    /// </summary>
    private Task<bool> VerifyAsync(string? currentPassword, CancellationToken cancellationToken)
        => vault.HasMasterPassword
            ? currentPassword is null ? Task.FromResult(false) : vault.VerifyMasterPasswordAsync(currentPassword, cancellationToken)
            : Task.FromResult(true);
}
