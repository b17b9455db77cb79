/*
 * Asks for expert or default difficulty, with a two-step confirmation for expert. The first expert
 * click only changes the texts, and the second sets UseExpertMode to true. The default button sets
 * it to false at once, and setting DialogResult closes the window.
 */
using System.Windows;

namespace TaltaTra.Components.AimTrainer;

public partial class TrainingPresetDialog : Window
{
    private bool confirming_expert;

    public bool? UseExpertMode { get; private set; }

    public TrainingPresetDialog(string modeName)
    {
        InitializeComponent();
    }

    private void ExpertButton_Click(object sender, RoutedEventArgs e)
    {
        if (!confirming_expert)
        {
            confirming_expert = true;
            QuestionText.Text = "确定是高手吗";
            ExpertButtonText.Text = "我真的是高手";
            DefaultButtonText.Text = "我不是高手";
            return;
        }

        UseExpertMode = true;
        DialogResult = true;
    }

    private void DefaultButton_Click(object sender, RoutedEventArgs e)
    {
        UseExpertMode = false;
        DialogResult = true;
    }
}
