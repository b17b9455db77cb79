/*
 * Contract for an embeddable browser: its view, user-data initialization, navigation and disposal.
 */
using System;
using System.Threading.Tasks;
using System.Windows;

namespace TaltaTra;

internal interface IPlayerEsportsOrderBrowser : IDisposable
{
    FrameworkElement View { get; }
    Task InitializeAsync(string userDataFolder);
    void Navigate(Uri url);
}
