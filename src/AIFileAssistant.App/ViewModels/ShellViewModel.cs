using AIFileAssistant.App.Services;
using System.Text.Json;
using Microsoft.Win32;
using DiagnosticsProcess = System.Diagnostics.Process;

namespace AIFileAssistant.App.ViewModels;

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
