/*
 * Base view models: pages must supply a title and Reload; dialogs supply a title, default to width
 * 560 and close through a host-set callback.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SoRieng.Desktop.ViewModels;

public abstract class ViewModelBase : ObservableObject;

/// <summary>1 trang trong vùng nội dung.</summary>
public abstract class PageViewModel : ViewModelBase
{
    public abstract string Title { get; }

    public abstract void Reload();
}

/// <summary>Hộp thoại. Đóng qua <see cref="Close"/>.</summary>
public abstract class DialogViewModel : ViewModelBase
{
    public abstract string Title { get; }
    public virtual double Width => 560;
    public Action<object?>? CloseRequested { get; set; }

    /// <summary>
    /// Does nothing when CloseRequested is unset.
    /// </summary>
    protected void Close(object? result = null) => CloseRequested?.Invoke(result);
}
