namespace Renrelia.Hostpanel.Plugins.Skrill.Enums;

/// <summary>Which digest a posted signature was made with.</summary>
internal enum SkrillSignatureKind
{
    /// <summary>
    /// Values start at 1, so a default of zero matches no kind.
    /// </summary>
    Md5 = 1,
    Sha256 = 2,
}
