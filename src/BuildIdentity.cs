/*
 * Holds the mod's release version and display name as compile-time constants, with preview
 * diagnostics switched off.
 */
namespace Cyrorix.Silksong
{
    /// <summary>Canonical release metadata.</summary>
    internal static class BuildIdentity
    {
        internal const string Version = "0.211.0";
        internal const string Release = Version;
        internal const string Name = "Silksong 8 Player Mod";
        internal const string DisplayName = Name;
        internal const bool PreviewDiagnostics = false;
    }
}
