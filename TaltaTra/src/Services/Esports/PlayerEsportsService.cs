/*
 * Declares the records returned by an esports content update: readiness and update flags, status
 * text, and the content itself with its version, definition and optional images.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace TaltaTra.Services.Esports;

internal sealed record PlayerEsportsUpdateResult(
    bool Ready,
    bool Updated,
    PlayerEsportsContent? Content,
    string StatusText);

internal sealed record PlayerEsportsContent(
    string Version,
    BitmapSource? PureImage,
    BitmapSource? SocialImage,
    PlayerEsportsContentDefinition Definition,
    BitmapSource? ManualOrderImage = null,
    BitmapSource? OnlineOrderImage = null);
