namespace MelveVo.Plugin.Misc.AIPictureEnhancer.Domain;

/// <summary>
/// The enhancement status of the individual pictures.
/// All is not a real status, it is only a filter value.
/// </summary>
public enum EnhanceStatus
{
    All = 0,
    NotEnhanced = 10,
    WaitingForApproval = 20,
    Enhanced = 30
}
