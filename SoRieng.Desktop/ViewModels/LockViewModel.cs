/*
 * Drives the lock screen: on first run it sets the master password, otherwise it unlocks the
 * existing vault with it, and either way it can restore from a backup file instead. Long vault
 * operations run off the UI thread with Busy raised, and failures are shown through Error rather
 * than thrown.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SoRieng.Core;
using SoRieng.Core.Data;
using SoRieng.Core.IO;
using SoRieng.Desktop.Services;

namespace SoRieng.Desktop.ViewModels;

/// <summary>
/// Mở / tạo dữ liệu: lần đầu đặt mật khẩu chính; lần sau nhập mật khẩu mở; hoặc chọn file sao lưu để khôi phục.
/// </summary>
public sealed partial class LockViewModel : ViewModelBase
{
    private Session _session;

    public LockViewModel(Session session)
    {
        _session = session;
        // The mode is fixed at construction from whether the vault already has a password.
        IsFirstRun = !_session.Vault.HasPassword;
        _password = "";
        _confirm = "";
        _error = "";
    }

    public bool IsFirstRun { get; }
    public bool IsUnlock => !IsFirstRun;

    [ObservableProperty] private string _password;
    [ObservableProperty] private string _confirm;
    [ObservableProperty] private string _error;
    [ObservableProperty] private bool _busy;

    public string Version => "Phiên bản " + Session.AppVersion;

    [RelayCommand]
    private async Task Submit()
    {
        Error = "";
        if (IsFirstRun)
        {
            // The match check runs before ValidatePassword, so a mismatch is reported even if the
            // password would also fail the rules.
            if (Password != Confirm) { Error = "Hai lần nhập mật khẩu không khớp"; return; }
            try { Session.ValidatePassword(Password); }
            catch (AppException e) { Error = e.Message; return; }
            // Declining the warning returns without creating anything, leaving the form filled in.
            if (!await Ui.Confirm(
                    "Ghi nhớ mật khẩu này. Quên mật khẩu = không mở được dữ liệu và bản sao lưu (không có cách lấy lại).",
                    "Tôi đã ghi nhớ")) return;
            Busy = true;
            await Ui.Run(() => _session.CreatePassword(Password));
            Busy = false;
        }
        else
        {
            bool ok = false;
            Busy = true;
            // Unlock runs on a worker thread and its result is captured through the closure.
            await Task.Run(() => ok = _session.Unlock(Password));
            Busy = false;
            // A wrong password clears the field so the user retypes it.
            if (!ok) { Error = "Sai mật khẩu"; Password = ""; return; }
            // Auto-backup is attempted only after a successful unlock, not after first-run
            // creation.
            AppState.TryAutoBackup();
        }
    }

    [RelayCommand]
    private async Task Restore()
    {
        Error = "";
        var file = await Ui.PickOpenFile("Chọn file sao lưu (.ddauto)", Ui.BackupType);
        if (file == null) return;
        // The file is picked before the password check, so an empty password means picking again
        // after typing it.
        if (Password.Length == 0) { Error = "Nhập mật khẩu chính của bản sao lưu vào ô Mật khẩu rồi bấm lại"; return; }
        Busy = true;
        var ok = await Ui.Run(() =>
        {
            // The password is set before restoring because the backup is opened with that same
            // master password.
            _session.CreatePasswordForRestore(Password);
            new Backup(_session).Restore(file, Password);
        });
        Busy = false;
        // On failure the first-run password setup is undone.
        if (!ok) _session.AbortFirstRun();
        else await Ui.Info("Đã khôi phục dữ liệu. Mật khẩu chính của máy này là mật khẩu của bản sao lưu.");
    }
}
