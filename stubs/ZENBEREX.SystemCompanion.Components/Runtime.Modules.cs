/*
 * Stands in for the view models and prompt service of the maker's ZENBEREX.SystemCompanion.Runtime
 * assembly, which can't be had (built into the one stand-in assembly, like every file here). They load
 * nothing, are never busy, and their commands run nothing: the load-optimisation status says the
 * optimiser is unavailable.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using ZENBEREX.SystemCompanion.SystemLoad.Models;

namespace ZENBEREX.SystemCompanion.Runtime.Modules.SystemCompanion.SystemLoadOptimization
{
    public interface ISystemLoadPromptService
    {
        Task<bool> ConfirmAsync(string title, string message);

        string SelectFolder(string title, string initialDirectory = null);
    }

    public sealed class SystemLoadOptimizationViewModel : INotifyPropertyChanged
    {
#pragma warning disable CS0067 // Nothing here changes after construction.
        public event PropertyChangedEventHandler PropertyChanged;
#pragma warning restore CS0067

        public SystemLoadCategory SelectedCategory { get; set; }
        public bool IsBusy => false;
        public string StatusAccent => "#FF5964";
        public string StatusMessage => "系统负载优化组件不可用。";
        public ICommand OptimizeAllCommand { get; } = new NothingToRunCommand();

        public Task InitializeAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }

    public sealed class DesktopApplicationMigrationViewModel
    {
        public bool IsBusy => false;
        public ICommand RefreshCommand { get; } = new NothingToRunCommand();
    }

    /// <summary>
    /// Can always be asked to run and does nothing; the caller then reads the unchanged state.
    /// </summary>
    internal sealed class NothingToRunCommand : ICommand
    {
        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter)
        {
        }
    }
}

namespace ZENBEREX.SystemCompanion.Runtime.Modules.SystemCompanion.SystemProtection
{
    public sealed class PopupAdScanViewModel
    {
        public bool IsBusy => false;

        public Task InitializeAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }

    public sealed class SystemCrashReportViewModel
    {
        public Task InitializeAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
