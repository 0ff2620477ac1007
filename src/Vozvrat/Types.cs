namespace Vozvrat;

/// <summary>
/// One entry of assets/catalog.json; an app with no App Store IDs is a TestFlight invitation at link.
/// </summary>
public sealed record CatalogApp(string id, string name, string category, string[] appIDs, string icon, string link);

/// <summary>
/// An IPA's identity as ipa-info prints it; appStoreID is null for an IPA with no store metadata.
/// </summary>
public sealed record IpaInfo(string bundleID, string build, string name, string version, string? appStoreID);

/// <summary>
/// One install in history.json.
/// </summary>
public sealed record InstallRecord(string Name, string BundleID, string Build, string DeviceHash, string Status, DateTimeOffset At);
