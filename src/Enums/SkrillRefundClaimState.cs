namespace Renrelia.Hostpanel.Plugins.Skrill.Enums;

/// <summary>Where a refund is in the claim, call and completion transaction sequence.</summary>
internal enum SkrillRefundClaimState
{
    /// <summary>The claim is taken; Skrill has not yet answered.</summary>
    Claimed = 1,

    /// <summary>Skrill's refund is done and its reference recorded.</summary>
    Completed = 2,

    /// <summary>Skrill could not be asked or understood; a person must check it.</summary>
    Unresolved = 3,
}
