/*
 * Holds the Azure DevOps connection and work-item filter settings, stored as JSON in the app data
 * directory. Load never throws: a missing, unreadable or unparsable file yields a fresh instance
 * built from the property initialisers, and then any blank client, tenant or org value is filled
 * from the constants. Save writes the whole object back and creates the directory first, because
 * WriteAllText fails when the folder is missing.
 */
using Newtonsoft.Json;
using ClockifyTimer.Data;

namespace ClockifyTimer.Platform;

public sealed class AzureDevOpsConfig
{
    public bool Enabled { get; set; } = true;
    public string ClientId { get; set; } = DefaultClientId;
    public string TenantId { get; set; } = DefaultTenantId;
    public string OrgUrl { get; set; } = DefaultOrgUrl;
    public string Project { get; set; } = "";
    public List<string> Types { get; set; } = new() { "User Story", "Bug" };
    public bool CurrentSprintOnly { get; set; } = true;
    public List<string> ExcludeStates { get; set; } = new() { "Closed", "Done", "Removed", "In Deployment" };

    /// <summary>
    /// True only when both client and tenant IDs are non-blank after trimming; OrgUrl and Project
    /// are not checked. Because Load fills blanks from the defaults, a loaded config passes unless
    /// these values are set blank afterwards.
    /// </summary>
    [JsonIgnore]
    public bool IsConfigured => ClientId.Trim().Length > 0 && TenantId.Trim().Length > 0;

    [JsonIgnore]
    public static string FilePath => Path.Combine(AppDatabase.DefaultDirectory, "azuredevops.json");

    // Organisation defaults shipped so a fresh install works without copying a config file.
    // Blank values on disk fall back to these.
    public const string DefaultClientId = "YOUR_AZURE_CLIENT_ID";
    public const string DefaultTenantId = "YOUR_AZURE_TENANT_ID";
    public const string DefaultOrgUrl = "https://dev.azure.com/Peltevex";

    public static AzureDevOpsConfig Load()
    {
        AzureDevOpsConfig config;
        try
        {
            // ObjectCreationHandling.Replace makes a list in the file replace the initialiser's
            // list. Newtonsoft's default reuses the existing list and appends to it, so Types
            // would read back as the two defaults followed by the saved entries.
            config = File.Exists(FilePath)
                ? JsonConvert.DeserializeObject<AzureDevOpsConfig>(File.ReadAllText(FilePath),
                    new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace }) ?? new AzureDevOpsConfig()
                : new AzureDevOpsConfig();
        }
        catch
        {
            config = new AzureDevOpsConfig();
        }

        // Missing or blank values take the shipped defaults.
        if (string.IsNullOrWhiteSpace(config.ClientId)) config.ClientId = DefaultClientId;
        if (string.IsNullOrWhiteSpace(config.TenantId)) config.TenantId = DefaultTenantId;
        if (string.IsNullOrWhiteSpace(config.OrgUrl)) config.OrgUrl = DefaultOrgUrl;
        return config; // in-memory only — no silent disk write
    }

    public void Save()
    {
        Directory.CreateDirectory(AppDatabase.DefaultDirectory);
        File.WriteAllText(FilePath, JsonConvert.SerializeObject(this, Formatting.Indented));
    }
}
