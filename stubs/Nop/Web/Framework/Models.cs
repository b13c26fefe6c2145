// Stands in for nopCommerce's Nop.Web.Framework.Models BaseNopModel, BaseNopEntityModel, BaseSearchModel and BasePagedListModel<T>.
using System.Text.Json.Serialization;

namespace Nop.Web.Framework.Models;

/// <summary>
/// Represents base nopCommerce model
/// </summary>
public record BaseNopModel;

/// <summary>
/// Represents base nopCommerce entity model
/// </summary>
public record BaseNopEntityModel : BaseNopModel
{
    public virtual int Id { get; set; }
}

/// <summary>
/// Represents base search model (grid paging: Page and PageSize follow from Start and Length)
/// </summary>
public abstract record BaseSearchModel : BaseNopModel
{
    private const int DefaultGridPageSize = 15;
    private const string DefaultGridPageSizes = "7, 15, 20, 50, 100";

    /// <summary>
    /// Gets a page number (1-based)
    /// </summary>
    public int Page => Length > 0 ? Start / Length + 1 : 1;

    /// <summary>
    /// Gets a page size
    /// </summary>
    public int PageSize => Length;

    /// <summary>
    /// Gets or sets a comma-separated list of available page sizes
    /// </summary>
    public string AvailablePageSizes { get; set; }

    /// <summary>
    /// Gets or sets draw. Draw counter of the grid request
    /// </summary>
    public string Draw { get; set; }

    /// <summary>
    /// Gets or sets skipping number of items
    /// </summary>
    public int Start { get; set; }

    /// <summary>
    /// Gets or sets paging length
    /// </summary>
    public int Length { get; set; }

    /// <summary>
    /// Set grid page parameters to the defaults
    /// </summary>
    public void SetGridPageSize()
    {
        SetGridPageSize(DefaultGridPageSize, DefaultGridPageSizes);
    }

    /// <summary>
    /// Set grid page parameters
    /// </summary>
    public void SetGridPageSize(int pageSize, string availablePageSizes = null)
    {
        Start = 0;
        Length = pageSize;
        AvailablePageSizes = availablePageSizes;
    }
}

/// <summary>
/// Represents the base paged list model (the grid's answer)
/// </summary>
public abstract record BasePagedListModel<T> : BaseNopModel where T : BaseNopModel
{
    [JsonPropertyName("data")]
    public IEnumerable<T> Data { get; set; }

    [JsonPropertyName("draw")]
    public string Draw { get; set; }

    [JsonPropertyName("recordsFiltered")]
    public int RecordsFiltered { get; set; }

    [JsonPropertyName("recordsTotal")]
    public int RecordsTotal { get; set; }
}
