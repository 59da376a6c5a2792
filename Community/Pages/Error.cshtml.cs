/*
 * Error page model that exposes a request identifier for matching a failure against traces.
 * Response caching and antiforgery checks are turned off for it.
 */
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using System.Diagnostics;

namespace Community.Pages
{
    [ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
    [IgnoreAntiforgeryToken]
    public class ErrorModel : PageModel
    {
        private readonly ILogger<ErrorModel> _logger;

        public string? RequestId { get; set; }
        public bool ShowRequestId => !string.IsNullOrEmpty(RequestId);

        public ErrorModel(ILogger<ErrorModel> logger)
        {
            _logger = logger;
        }

        public void OnGet()
        {
            // Prefers the current Activity id and falls back to the request trace identifier;
            // ShowRequestId becomes true only when the result is non-empty.
            RequestId = Activity.Current?.Id ?? HttpContext.TraceIdentifier;
        }
    }
}
