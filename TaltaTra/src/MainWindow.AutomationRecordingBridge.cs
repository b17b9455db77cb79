/*
 * Runs the recording start click on the window's dispatcher for automation callers; the task
 * version first sets a status text and passes any thrown exception to its task.
 */
using System.Threading.Tasks;
using System.Windows;

namespace TaltaTra
{
    public partial class MainWindow
    {
        private void AutomationRecordingStartButtonForServer()
        {
            Dispatcher.Invoke(() => RecordingStartButton_Click(RecordingStartButton, null!));
        }

        private Task PerformAutomationRecordingStartButtonClickAsync(string instructionText)
        {
            // Dispatcher.Invoke blocks until the delegate ends, so the returned task is already
            // finished when handed back.
            TaskCompletionSource<bool> completionSource = new(TaskCreationOptions.RunContinuationsAsynchronously);

            Dispatcher.Invoke(() =>
            {
                try
                {
                    GHubAutomationSetRecordingStatus(instructionText);
                    RecordingStartButton_Click(RecordingStartButton, null!);
                    completionSource.TrySetResult(true);
                }
                catch (System.Exception ex)
                {
                    completionSource.TrySetException(ex);
                }
            });

            return completionSource.Task;
        }
    }
}
