using ClockifyTimer.Api;
using ClockifyTimer.Api.Models;
using ClockifyTimer.Platform;

namespace ClockifyTimer.UI;

/// <summary>What NewTimerWindow needs for its Azure DevOps section; RememberTypes keeps the items' types for reports.</summary>
public sealed record AdoPickerContext(
    IAzureDevOpsAuth Auth,
    AzureDevOpsClient Client,
    AzureDevOpsConfig Config,
    Action<IReadOnlyList<AdoWorkItem>> RememberTypes);
