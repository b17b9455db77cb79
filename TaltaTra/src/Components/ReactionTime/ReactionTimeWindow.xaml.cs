/*
 * Dialog hosting the reaction test panel; closing it cancels any pending test timer.
 */
using System.Windows;

namespace TaltaTra.Components.ReactionTime;

public partial class ReactionTimeWindow : Window
{
    public ReactionTimeWindow()
    {
        InitializeComponent();
        Closed += (_, _) => ReactionPanel.CancelPendingTest();
    }
}
