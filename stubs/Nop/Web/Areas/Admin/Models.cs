// Stands in for nopCommerce's admin models: Nop.Web.Areas.Admin.Models.Common (system warnings) and .Catalog (ProductModel).
using Nop.Web.Framework.Models;

namespace Nop.Web.Areas.Admin.Models.Common;

/// <summary>
/// Represents a system warning level
/// </summary>
public enum SystemWarningLevel
{
    Pass,
    Recommendation,
    CopyrightRemovalKey,
    Warning,
    Fail
}

/// <summary>
/// Represents a system warning model
/// </summary>
public record SystemWarningModel : BaseNopModel
{
    public SystemWarningLevel Level { get; set; }
    public string Text { get; set; }

    /// <summary>
    /// Whether the text is HTML to show as it is
    /// </summary>
    public bool DontEncode { get; set; }
}

/// <summary>
/// Represents an event that occurs when the system warnings are gathered; consumers add theirs
/// </summary>
public class SystemWarningCreatedEvent
{
    public IList<SystemWarningModel> SystemWarnings { get; } = new List<SystemWarningModel>();
}
