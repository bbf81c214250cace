// SKELETON: placeholder so the build compiles; replaced by the real class in its issue.
using Microsoft.Extensions.Logging;
namespace taldalio.net;
public class SmtpClient : ClientBase
{
    public SmtpClient(ILogger<ClientBase> logger) : base(logger) { }
    public string LocalHost { get; set; } = "localhost";
    public bool HonorStartTls { get; set; }
    public Task LoginAsync(int timeout) => throw new NotImplementedException();
    public Task SendAsync(string from, string to, string data) => throw new NotImplementedException();
    public Task LogoutAsync() => throw new NotImplementedException();
}
