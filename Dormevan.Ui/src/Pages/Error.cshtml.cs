/*
 * Error page model: responses are never cached, antiforgery validation is skipped, and each GET
 * stores a request identifier that the view shows when one is present.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using System.Diagnostics;

namespace Dormevan.Ui.Pages;

[ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
[IgnoreAntiforgeryToken]
public class ErrorModel : PageModel
{
    private readonly ILogger<ErrorModel> _logger;

    public string? RequestId { get; set; }

    public bool ShowRequestId => !String.IsNullOrEmpty(RequestId);

    public ErrorModel(ILogger<ErrorModel> logger)
    {
        _logger = logger;
    }

    public void OnGet()
    {
        // Uses the current diagnostic Activity id first, and otherwise the request's trace
        // identifier.
        RequestId = Activity.Current?.Id ?? HttpContext.TraceIdentifier;
    }
}
