/*
 * Static forwarders that find the running MainWindow through Application.Current and call into it.
 * When the main window is missing or of another type, each void call does nothing and LogoutAsync
 * returns a completed task. Can reads the current user from Api instead.
 */
using System.Windows;

namespace WELVOLIA.Desktop;

/// <summary>Lets dialogs and panes notify the shell and check permissions without owning references.</summary>
public static class Shell
{
    public static void Notify(string text) => (Application.Current.MainWindow as MainWindow)?.Notify(text, 3.6);
    /// <summary>
    /// The returned task is discarded, so callers cannot await the refresh and its failures are not
    /// observed here.
    /// </summary>
    public static void RefreshAlerts() => (Application.Current.MainWindow as MainWindow)?.RefreshAlertsAsync();
    public static void ShowOwners() => (Application.Current.MainWindow as MainWindow)?.ShowOwners();
    public static void ShowCash() => (Application.Current.MainWindow as MainWindow)?.ShowCash();
    public static void ShowTarbil() => (Application.Current.MainWindow as MainWindow)?.ShowTarbil();
    public static void ShowIys() => (Application.Current.MainWindow as MainWindow)?.ShowIys();
    public static void ShowDrive() => (Application.Current.MainWindow as MainWindow)?.ShowDrive();
    public static Task LogoutAsync() => (Application.Current.MainWindow as MainWindow)?.LogoutAfterRestoreAsync() ?? Task.CompletedTask;
    public static void ShowLabInbox() => (Application.Current.MainWindow as MainWindow)?.ShowLabInbox();
    public static void ShowAdvancedReports() => (Application.Current.MainWindow as MainWindow)?.ShowAdvancedReports();
    /// <summary>
    /// Gives false when Api.User is null.
    /// </summary>
    public static bool Can(string permission) => Api.User?.Can(permission) ?? false;
    /// <summary>An empty list to bind before the first load.</summary>
    public static IReadOnlyList<T> Empty<T>() => Array.Empty<T>();
}
