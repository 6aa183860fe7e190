/*
 * Switches the top-level content between the lock screen and the main shell whenever the session
 * reports it has reopened.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SoRieng.Core;

namespace SoRieng.Desktop.ViewModels;

/// <summary>Máy trạng thái mức trên cùng: chưa mở → LockViewModel, đã mở → ShellViewModel.</summary>
public sealed partial class MainViewModel : ViewModelBase
{
    private readonly Session _session;

    [ObservableProperty] private ViewModelBase _content;

    public MainViewModel(Session session)
    {
        _session = session;
        _content = new LockViewModel(session);
        session.Reopened += Update;
    }

    private void Update()
    {
        if (_session.IsOpen)
        {
            // An existing shell is reloaded in place rather than rebuilt.
            if (Content is ShellViewModel sh) sh.ReloadAll();
            else Content = new ShellViewModel(_session);
        }
        else
        {
            Content = new LockViewModel(_session);
        }
    }
}
