/*
 * Declares control of the mail server core: cancel running tasks, restart and stop.
 */
namespace taldalio.services
{
    public interface IMailServerCore
    {
        void CancelRunningTasks();
        Task RestartAsync();
        Task StopAsync(CancellationToken stoppingToken);
    }
}
