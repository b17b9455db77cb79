/*
 * Holds a repair failure's diagnostic code and user message, plus a progress record with stage,
 * message and optional percent.
 */
using System.Security.Authentication;
using System.Text.Json;
using System.Windows;
using WpfApplication = System.Windows.Application;

namespace TaltaTra.Services.Authentication;

internal sealed class WebView2RepairException : System.Exception
{
    /// <summary>
    /// userMessage also becomes the base Exception.Message, so both hold the same text.
    /// </summary>
    internal WebView2RepairException(string diagnosticCode, string userMessage, System.Exception? innerException = null)
        : base(userMessage, innerException)
    {
        DiagnosticCode = diagnosticCode;
        UserMessage = userMessage;
    }

    internal string DiagnosticCode { get; }

    internal string UserMessage { get; }
}

/// <summary>
/// Percent is nullable for stages with no measurable fraction.
/// </summary>
internal sealed record WebView2RepairProgress(WebView2RepairStage Stage, string Message, double? Percent);
