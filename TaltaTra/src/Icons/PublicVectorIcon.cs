/*
 * Draws one icon of the bundled public icon catalog: the geometries PublicIconCatalog resolves for
 * IconName, laid out on a SourceSize square and scaled to the element's size, filled with the
 * inherited text foreground. An unknown name draws question_circle, as the catalog resolves it.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace TaltaTra.Icons;

public sealed class PublicVectorIcon : FrameworkElement
{
    /// <summary>
    /// The manifest name of the icon JSON embedded in this assembly (see TaltaTra.csproj).
    /// </summary>
    public const string ResourceName = "TaltaTra.Icons.public-icons.json";

    /// <summary>
    /// The side of the square that every catalog geometry is scaled to.
    /// </summary>
    public const double SourceSize = 24;

    public static readonly DependencyProperty IconNameProperty = DependencyProperty.Register(
        nameof(IconName), typeof(string), typeof(PublicVectorIcon),
        new FrameworkPropertyMetadata("question_circle", FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ForegroundProperty = TextElement.ForegroundProperty.AddOwner(
        typeof(PublicVectorIcon),
        new FrameworkPropertyMetadata(Brushes.White, FrameworkPropertyMetadataOptions.Inherits | FrameworkPropertyMetadataOptions.AffectsRender));

    public string IconName
    {
        get => (string)GetValue(IconNameProperty);
        set => SetValue(IconNameProperty, value);
    }

    public Brush Foreground
    {
        get => (Brush)GetValue(ForegroundProperty);
        set => SetValue(ForegroundProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize) => new(SourceSize, SourceSize);

    protected override void OnRender(DrawingContext drawingContext)
    {
        double scale = Math.Min(ActualWidth, ActualHeight) / SourceSize;
        drawingContext.PushTransform(new ScaleTransform(scale, scale));
        foreach (Geometry geometry in PublicIconCatalog.Resolve(IconName ?? string.Empty))
        {
            drawingContext.DrawGeometry(Foreground, null, geometry);
        }
        drawingContext.Pop();
    }
}
