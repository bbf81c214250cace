/*
 * Contract for AbuseIPDb settings: enable flag, key, minimum confidence score, update frequency,
 * and an async persist call.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;

namespace taldalio.data;

public interface IAbuseIPDbSettings
{
    bool Enable { get; set; }
    string Key { get; set; }
    int MinConfidenceScore { get; set; }
    int UpdateFrequency { get; set; }

    public Task UpdateAsync();
}
