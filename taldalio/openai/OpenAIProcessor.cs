using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using taldalio.data;

namespace taldalio.openai
{
    /// <summary>
    /// Asks a chat-completions endpoint whether a message is spam, and records one statistic per
    /// checked message in the "OpenAI" spam stats. The settings are read at each call, so changes
    /// made on the OpenAI page apply to the next message.
    /// </summary>
    public class OpenAIProcessor : IOpenAIProcessor
    {
        private readonly ILogger<OpenAIProcessor> logger;
        private readonly IOpenAISettings settings;
        private readonly HttpClient httpClient;
        private readonly SpamStatsItem spamStatsItem;

        public OpenAIProcessor(ILogger<OpenAIProcessor> logger, IOpenAISettings settings, IServerStats serverStats, HttpClient httpClient)
        {
            this.logger = logger;
            this.settings = settings;
            this.httpClient = httpClient;
            spamStatsItem = serverStats.SpamStats["OpenAI"];
        }

        public async Task<bool> IsSpam(string msgData)
        {
            if (!settings.Enable)
            {
                logger.LogDebug("OpenAI is not enabled");
                return false;
            }

            // MaxSize is in kilobytes and zero or less means no limit, as for SpamAssassin; a
            // message that is too big passes as not spam and counts as an error.
            if (settings.MaxSize > 0 && msgData.Length > settings.MaxSize * 1024)
            {
                logger.LogInformation("Message is too big for OpenAI (>{size}k)", settings.MaxSize);
                await spamStatsItem.IncrementErrorAsync();
                return false;
            }

            var body = new
            {
                model = settings.Model,
                messages = new[]
                {
                    new { role = "system", content = "You are an e-mail spam filter. Answer only Yes if the message the user sends is spam, or No if it is not." },
                    new { role = "user", content = msgData }
                }
            };
            using var request = new HttpRequestMessage(HttpMethod.Post, settings.EndPoint);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", settings.ApiKey);
            request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

            logger.LogInformation("Communicating with OpenAI at {endPoint}", settings.EndPoint);
            using var response = await httpClient.SendAsync(request);
            // A refused request counts as an error and throws, so the caller gets no verdict.
            if (!response.IsSuccessStatusCode)
            {
                await spamStatsItem.IncrementErrorAsync();
                throw new Exception("Error talking to OpenAI: " + (int)response.StatusCode + " " + response.ReasonPhrase);
            }

            using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            string answer = json.RootElement.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString() ?? "";
            bool isSpam = answer.Trim().StartsWith("yes", StringComparison.OrdinalIgnoreCase);

            // As for SpamAssassin, the spam statistic follows the configured action.
            if (isSpam && settings.SpamAction == SpamAction.Reject)
                await spamStatsItem.IncrementRejectedAsync();
            else if (isSpam && settings.SpamAction == SpamAction.Quarantine)
                await spamStatsItem.IncrementQuarantinedAsync();
            else
                await spamStatsItem.IncrementPassedAsync();
            return isSpam;
        }
    }
}
