/*
 * Fills the custom recording combo boxes with fixed choice lists and applies the shared item style
 * to them and to the game resolution combos. It also wires the EQ band sliders and curve points to
 * shared drag handlers, using each control's Tag to identify its band, tags the effect sliders and
 * wires the EQ power and favourite glyphs.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using TaltaTra.Components;
using TaltaTra.Components.AimTrainer;
using TaltaTra.Services;

namespace TaltaTra;

public partial class MainWindow
{
    private void InitializeCustomRecordingOptions()
    {
        // Width-by-height strings in ascending order.
        CustomResolutionComboBox.ItemsSource = new[]
        {
            "854x480",
            "1280x720",
            "1920x1080",
            "2560x1440",
            "3840x2160"
        };
        CustomFpsComboBox.ItemsSource = new[] { 30, 60, 120 };
        CustomQualityComboBox.ItemsSource = new[] { "流畅", "标准", "高清", "超清" };
        CustomBitrateComboBox.ItemsSource = new[]
        {
            1200, 2500, 4000, 6000, 8000, 10000, 16000, 24000, 40000, 60000
        };

        ApplyComboBoxItemStyle(CustomResolutionComboBox);
        ApplyComboBoxItemStyle(CustomFpsComboBox);
        ApplyComboBoxItemStyle(CustomQualityComboBox);
        ApplyComboBoxItemStyle(CustomBitrateComboBox);
    }

    private void InitializeGameResolutionOptions()
    {
        ApplyComboBoxItemStyle(GameResolutionPresetComboBox);
        ApplyComboBoxItemStyle(GameResolutionScaleModeComboBox);
    }

    private void InitializeEqBandInteraction()
    {
        var bandSliders = GetEqBandSliders();
        var bandPoints = GetEqBandPointControls();
        // Sliders and curve points are paired by array position, so the point array must be at
        // least as long as the slider array.
        for (var index = 0; index < bandSliders.Length; index++)
        {
            // The band index is stored in Tag so the shared mouse handlers can tell which band is
            // being dragged.
            bandSliders[index].Tag = index;
            // The slider itself ignores the mouse; dragging happens through the knob host and
            // curve point handlers wired here.
            bandSliders[index].IsHitTestVisible = false;
            bandPoints[index].Tag = index;
            bandPoints[index].Cursor = System.Windows.Input.Cursors.SizeNS;
            bandPoints[index].MouseLeftButtonDown += EqBandCurvePoint_MouseLeftButtonDown;
            bandPoints[index].MouseMove += EqBandDrag_MouseMove;
            bandPoints[index].MouseLeftButtonUp += EqBandDrag_MouseLeftButtonUp;
            // The knob host is wired only when the slider's parent is a FrameworkElement;
            // otherwise only the curve point can drag that band.
            if (bandSliders[index].Parent is FrameworkElement knobHost)
            {
                knobHost.Tag = index;
                knobHost.Cursor = System.Windows.Input.Cursors.SizeNS;
                knobHost.MouseLeftButtonDown += EqBandKnob_MouseLeftButtonDown;
                knobHost.MouseMove += EqBandDrag_MouseMove;
                knobHost.MouseLeftButtonUp += EqBandDrag_MouseLeftButtonUp;
            }
        }

        // An effect slider's Tag is its position, the effect index the engine takes back.
        var effectSliders = new[] { EqEffectFidelitySlider, EqEffectAmbienceSlider, EqEffectSurroundSlider, EqEffectDynamicBoostSlider, EqEffectBassSlider };
        for (var index = 0; index < effectSliders.Length; index++)
        {
            effectSliders[index].Tag = index;
        }

        // The power and favourite glyphs are TextBlocks, so they act on mouse up.
        EqFootstepPowerButton.MouseLeftButtonUp += EqFootstepPowerButton_MouseLeftButtonUp;
        EqFootstepFavoriteButton.MouseLeftButtonUp += EqFootstepFavoriteButton_MouseLeftButtonUp;
    }
}
