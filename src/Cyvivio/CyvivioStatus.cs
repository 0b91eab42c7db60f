using System;

namespace Cyvivio;

/// <summary>Holds the agent state shown by the tray icon.</summary>
internal sealed class CyvivioStatus
{
    /// <summary>Gets the latest status text.</summary>
    public string Text { get; private set; } = "Avvio in corso";

    /// <summary>True while a viewer is connected to a screen session.</summary>
    public bool RemoteSessionActive { get; set; }

    /// <summary>Raised after the status text changes.</summary>
    public event Action? Changed;

    /// <summary>Replaces the status text and notifies the tray.</summary>
    public void Set(string text)
    {
        Text = text;
        Changed?.Invoke();
    }
}
