namespace TordaVel.Core.Configuration;

/// <summary>
/// Every file and folder the application keeps lives under one root folder inside the given base
/// folder (the LocalApplicationData folder at startup), so tests can point it at a temporary folder.
/// </summary>
public sealed class ApplicationPaths
{
    public ApplicationPaths(string baseDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(baseDirectory);
        RootDirectory = Path.Combine(baseDirectory, "TordaVel");
    }

    public string RootDirectory { get; }

    public string DatabasePath => Path.Combine(RootDirectory, "TordaVel.db");

    public string SettingsPath => Path.Combine(RootDirectory, "settings.json");

    public string LicenseClaimPath => Path.Combine(RootDirectory, "license-claim.json");

    public string ProjectsDirectory => Path.Combine(RootDirectory, "Projects");

    public string AutosaveDirectory => Path.Combine(RootDirectory, "Autosave");

    public string ExportsDirectory => Path.Combine(RootDirectory, "Exports");

    public string ErrorReportsDirectory => Path.Combine(RootDirectory, "ErrorReports");

    public string SymbolsDirectory => Path.Combine(RootDirectory, "Symbols");

    public string SymbolLibraryPath => Path.Combine(SymbolsDirectory, "library.json");
}
