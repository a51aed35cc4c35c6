namespace MiSideMultiplayer.API.Credits;

/// <summary>What a CreditEntry draws; CreditsBuilder sizes and spaces each kind.</summary>
public enum CreditEntryType
{
    Title,
    Header,
    Line,
    Divider,
    Space
}
