/*
 * Admits the game only when its detected build matches a known profile, which names an adapter and
 * a save schema. Select needs an exact version match and a case-insensitive assembly-hash match.
 * On a miss it throws an exception listing the supported versions. Equivalent is a non-throwing
 * check: it requires two further file hashes to equal fixed values, then matches on the assembly
 * hash alone. For the version it only checks that it is not blank.
 */
namespace Cyrorix.Silksong.Core;

internal readonly struct GameBuildProfile
{
    internal readonly string Version;
    internal readonly string AssemblyHash;
    internal readonly string Adapter;
    internal readonly int SaveSchema;

    internal GameBuildProfile(string version, string hash, string adapter, int saveSchema)
    {
        Version = version; AssemblyHash = hash; Adapter = adapter; SaveSchema = saveSchema;
    }
}

internal sealed class UnsupportedGameBuildException : System.NotSupportedException
{
    internal readonly string DetectedVersion;

    /// <summary>
    /// The message combines the detected version and hash with every supported version.
    /// </summary>
    internal UnsupportedGameBuildException(string version, string hash) : base(
        "Detected Silksong " + version + " (Assembly-CSharp SHA-256 " + hash +
        "). Supported Silksong versions: " + ReviewedBuilds.SupportedVersions + ".")
    {
        DetectedVersion = version;
    }
}

internal static class ReviewedBuilds
{
    private const string PlayMakerHash = "45160e81d20c2e603e88eb783eed1949722f9b28eb390810ee13078d3ed99bc5";
    private const string CatalogHash = "cb153e17ab943d1561c974a349cdb1673a458a385f977e865f1998ddd95aa5b3";
    private static readonly GameBuildProfile[] Profiles =
    {
        new("1.1.33339", "a6c208d7ed092493d569d13faa772e68fb2d7bae11e5723e8a354f9ac5def937", "sea-of-sorrow-1.1.33339", 1),
    };
    /// <summary>
    /// Static initializers run in text order, so this must stay below Profiles or it would read a
    /// null array.
    /// </summary>
    internal static string SupportedVersions { get; } = string.Join(", ",
        System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Select(Profiles, p => p.Version)));

    internal static GameBuildProfile Select(string version, string hash)
    {
        // The version is compared case-sensitively. Hashes ignore case, so upper- or lower-case
        // hex both match.
        foreach (var profile in Profiles) if (string.Equals(version, profile.Version, System.StringComparison.Ordinal) &&
            string.Equals(hash, profile.AssemblyHash, System.StringComparison.OrdinalIgnoreCase)) return profile;
        throw new UnsupportedGameBuildException(version, hash);
    }

    internal static bool Equivalent(string version, string assembly, string playMaker, string catalog,
        out GameBuildProfile build)
    {
        build = default;
        if (string.IsNullOrWhiteSpace(version)) return false;
        if (!string.Equals(playMaker, PlayMakerHash, System.StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(catalog, CatalogHash, System.StringComparison.OrdinalIgnoreCase)) return false;
        foreach (var profile in Profiles) if (string.Equals(assembly, profile.AssemblyHash,
            System.StringComparison.OrdinalIgnoreCase)) { build = profile; return true; }
        return false;
    }
}
