using AIFileAssistant.App.Services;
using System.Text.Json;
using AIFileAssistant.App.Localization;
using Microsoft.Win32;
using DiagnosticsProcess = System.Diagnostics.Process;

namespace AIFileAssistant.App.ViewModels;

/// <summary>健康扫描状态机。Shared health scan state machine.</summary>
public enum HealthScanState { Idle, Scanning, Scanned, Cleaning, Cleaned }

public enum NavigationDestination
{
    Dashboard,
    SystemMonitor,
    AllTools,
    CategoryDocuments,
    CategoryEnhancement,
    CategoryOrganization,
    CategoryConversion,
    Recent,
    Settings,
    Changelog
}
