/*
 * Enumerates the pages navigation can target, including four tool categories.
 */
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
