/*
 * Lets an authenticated user list log files and download one. OnGet fills LogFileInfoList from the
 * Qualetro API interface. The LogContent GET handler returns a single file as UTF-8 plain text,
 * but only after checking that its name is among those the same interface lists. Read failures map
 * to HTTP results: a sharing violation gives 423 Locked, a file gone missing gives 404, and
 * anything else gives 500, each with a plain-text message.
 */
using System.Text;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using taldalio.models;

namespace taldalio.Pages.auth
{
    [Authorize]
    public class ViewLogsModel : PageModel
    {
        private ILogger<ViewLogsModel> _logger;
        private QualetroApiInterface _qualetroApiInterface;

        public ViewLogsModel(ILogger<ViewLogsModel> logger, QualetroApiInterface qualetroApiInterface)
        {
            _logger = logger;
            _qualetroApiInterface = qualetroApiInterface;
            LogFileInfoList = new List<LogFileInfo>();
        }

        [BindProperty]
        public List<LogFileInfo> LogFileInfoList { get; set; }

        public void OnGet()
        {
            _logger.LogInformation("ViewLogsModel OnGet called");

            LogFileInfoList = _qualetroApiInterface.GetLogFileInfoList();
        }

        public async Task<IActionResult> OnGetLogContentAsync(string fileName)
        {
            _logger.LogInformation("ViewLogsModel OnGetLogContentAsync called for file {FileName}:", fileName);

            // Only the log files the page lists, those in the log folder, are read
            if (!_qualetroApiInterface.GetLogFileInfoList().Any(log => log.FileName == fileName))
            {
                return NotFound($"Log file \"{fileName}\" not found.");
            }

            try
            {
                // The whole file is read into memory as text and encoded back to UTF-8 bytes, so
                // the download is always UTF-8.
                string fileContent = await System.IO.File.ReadAllTextAsync(fileName);

                // Path.GetFileName strips any folder part, so only the bare name is offered as the
                // download name.
                return File(Encoding.UTF8.GetBytes(fileContent), "text/plain", Path.GetFileName(fileName));
            }
            catch (IOException ioEx) when ((ioEx.HResult & 0xFFFF) == 32) // ERROR_SHARING_VIOLATION
            {
                _logger.LogWarning(ioEx, "File in use: {FileName}", fileName);
                return new ContentResult
                {
                    Content = $"The log file \"{fileName}\" is currently in use and cannot be read. Please try again later.",
                    ContentType = "text/plain",
                    StatusCode = StatusCodes.Status423Locked
                };
            }
            catch (FileNotFoundException)
            {
                // Covers a file that was listed at the check above but could not be found when it
                // was read.
                _logger.LogWarning("Log file {FileName} not found.", fileName);
                return NotFound($"Log file \"{fileName}\" not found.");
            }
            catch (Exception ex)
            {
                // Any other failure returns 500 with the exception message in the plain-text body.
                _logger.LogError(ex, "Unexpected error reading log file: {FileName}", fileName);
                return new ContentResult
                {
                    Content = $"An error occurred while reading the log file: {ex.Message}",
                    ContentType = "text/plain",
                    StatusCode = StatusCodes.Status500InternalServerError
                };
            }
        }
    }
}
