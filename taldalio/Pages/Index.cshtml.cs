/*
 * Login page for the cookie-authenticated area. GET sends an already signed-in user straight to
 * /auth/Index. POST validates the bound UserName and Password, asks the injected IAuthentication
 * whether they match, and on success issues a 30-day persistent cookie carrying one name claim and
 * redirects. Every failure redisplays the page with ErrorMessage set for the view.
 */
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using taldalio.models;

namespace taldalio.Pages;

[IgnoreAntiforgeryToken]
public class IndexModel : PageModel
{
    private readonly ILogger<IndexModel> logger;
    private readonly IAuthentication authentication;

    [BindProperty]
    [Required]
    public string UserName { get; set; } = "";

    [BindProperty]
    [Required]
    public string Password { get; set; } = "";

    /// <summary>
    /// Both dependencies are rejected when null, so the page model cannot be created without them.
    /// </summary>
    public IndexModel(ILogger<IndexModel> logger, IAuthentication authentication)
    {
        this.logger = logger ?? throw new Exception("Logger must be specified");
        this.authentication = authentication ?? throw new Exception("Authentication must be specified");
    }

    public string ErrorMessage { get; set; } = default!;

    public ActionResult OnGet()
    {
        // User.Identity can be null, so it is checked before IsAuthenticated is read.
        if (User.Identity != null && User.Identity.IsAuthenticated)
        {
            return RedirectToPage("/auth/Index");
        }
        return Page();
    }

    public async Task<IActionResult> OnPostAsync()
    {
        // ModelState reflects the [Required] attributes on the two bound properties after binding
        // the posted form.
        if (ModelState.IsValid)
        {
            if (string.IsNullOrEmpty(UserName) || string.IsNullOrEmpty(Password))
            {
                ErrorMessage = "Username and password cannot be empty.";
                return Page();
            }

            logger?.LogInformation("User attempted login with username: {UserName}", UserName);

            // Whether the credentials are accepted is decided entirely by the IAuthentication
            // implementation registered in Program.
            if (authentication.IsAuthenticated(new UserLogin()
            {
                UserName = UserName,
                Password = Password
            }))
            {
                // Only the name claim is issued, so pages under /auth see the submitted username
                // as User.Identity.Name and nothing else.
                List<Claim> claims = [
                    new Claim(ClaimTypes.Name, UserName),
                ];

                ClaimsIdentity claimsIdentity = new(claims, CookieAuthenticationDefaults.AuthenticationScheme);

                AuthenticationProperties authProperties = new()
                {
                    IsPersistent = true, // This makes the cookie persistent across sessions
                    ExpiresUtc = DateTimeOffset.UtcNow.AddDays(30) // Cookie will expire in 30 days
                };

                // The scheme passed here is "Cookies", the same name registered with
                // AddAuthentication in Program; a different name would find no handler.
                await HttpContext.SignInAsync(
                    CookieAuthenticationDefaults.AuthenticationScheme,
                    new ClaimsPrincipal(claimsIdentity),
                    authProperties);

                logger?.LogInformation("User {UserName} authenticated successfully.", UserName);
                // SignInAsync does not change User for the current request, so the redirect makes
                // the browser return with the new cookie.
                return RedirectToPage("/auth/Index");
            }

            ErrorMessage = "Invalid username or password.";
            logger?.LogWarning("Authentication failed for user: {UserName}", UserName);
        }
        else
        {
            // Reached when model validation failed, for example when a field was missing from the
            // post.
            ErrorMessage = "Please fill in all required fields.";
        }

        return Page();
    }
}
