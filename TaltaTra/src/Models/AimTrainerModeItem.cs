/*
 * One aim-training mode row of AimTrainerPanel: the mode id the launcher and the score store key
 * on, its name and subtitle, and the best score. The panel sets BestScore again on every score
 * refresh after the list is bound, so the change is announced to the row's binding; null shows as
 * --.
 */
using System.ComponentModel;

namespace TaltaTra.Models;

public sealed class AimTrainerModeItem : INotifyPropertyChanged
{
    private double? bestScore;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string Subtitle { get; set; } = string.Empty;

    public double? BestScore
    {
        get => bestScore;
        set
        {
            if (bestScore == value) return;
            bestScore = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(BestScore)));
        }
    }
}
