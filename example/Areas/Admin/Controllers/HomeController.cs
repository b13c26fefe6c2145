// Stands in for nopCommerce's admin HomeController (dashboard with the system warnings gathered through SystemWarningCreatedEvent).
using Microsoft.AspNetCore.Mvc;
using Nop.Services.Events;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Areas.Admin.Models.Common;

namespace Example.Areas.Admin.Controllers;

/// <summary>
/// Admin dashboard
/// </summary>
public class HomeController(IEventPublisher eventPublisher) : BaseAdminController
{
    private readonly IEventPublisher _eventPublisher = eventPublisher;

    public async Task<IActionResult> Index()
    {
        var warningEvent = new SystemWarningCreatedEvent();
        await _eventPublisher.PublishAsync(warningEvent);

        return View(warningEvent.SystemWarnings);
    }
}
