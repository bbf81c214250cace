/*
 * Holds the OpenAI spam-check settings as one row of the openai table. The constructor blocks
 * until that row is read. Afterwards the instance is either loaded or left at the defaults
 * declared on its properties. Changes are made by setting the properties and then calling
 * UpdateAsync, which writes all of them back to the row with RecNo 1.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace taldalio.data
{
    public class OpenAISettings : IOpenAISettings
    {
        private readonly ILogger<OpenAISettings> logger;
        private readonly SqliteConnection conn;

        /// <summary>
        /// These initializers are the values kept when the table has no row or loading fails.
        /// </summary>
        public bool Enable { get; set; } = false;
        public SpamAction SpamAction { get; set; } = SpamAction.Reject;

        public string ApiKey { get; set; } = string.Empty;
        public string Model { get; set; } = "gpt-4";
        public string EndPoint { get; set; } = "https://api.openai.com/v1/chat/completions";
        public int MaxSize { get; set; } = 200;

        public OpenAISettings(ILogger<OpenAISettings> logger, SqliteConnection conn)
        {
            this.logger = logger;
            this.conn = conn;
            // Database errors do not surface through Wait because LoadFromDatabaseAsync catches
            // them. The call still blocks the constructing thread until the query completes.
            LoadFromDatabaseAsync().Wait();
        }

        private async Task LoadFromDatabaseAsync()
        {
            logger.LogInformation("Loading OpenAI settings from database.");
            try
            {
                using (var command = conn.CreateCommand())
                {
                    command.CommandText = "SELECT * FROM openai";
                    using (var reader = await command.ExecuteReaderAsync())
                    {
                        // Only the first row is read and any further rows are ignored. Fields are
                        // assigned one at a time, so a NULL or missing column stops assignment
                        // partway. The fields already assigned keep their loaded values and the
                        // rest stay at their defaults.
                        if (await reader.ReadAsync())
                        {
                            Enable = reader.GetBoolean(reader.GetOrdinal("Enable"));
                            // Stored as an integer. The cast does not check the value, so an
                            // unknown number gives an undefined SpamAction rather than an error.
                            SpamAction = (SpamAction)reader.GetInt32(reader.GetOrdinal("SpamAction"));

                            ApiKey = reader.GetString(reader.GetOrdinal("ApiKey")).Trim();
                            Model = reader.GetString(reader.GetOrdinal("Model")).Trim();
                            EndPoint = reader.GetString(reader.GetOrdinal("EndPoint")).Trim();
                            MaxSize = reader.GetInt32(reader.GetOrdinal("MaxSize"));
                        }
                        else
                        {
                            logger.LogWarning("No OpenAI settings found in database, using default values.");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to load OpenAI settings from database. Using default values.");
            }
        }

        public async Task UpdateAsync()
        {
            logger.LogInformation("Upserting OpenAI settings in database.");

            try
            {
                using (var command = conn.CreateCommand())
                {
                    // The upsert inserts row 1 the first time and updates it afterwards. The
                    // conflict clause only applies if RecNo has a unique or primary-key
                    // constraint.
                    command.CommandText = @"
                        INSERT INTO openai (
                            RecNo, Enable, SpamAction, ApiKey, Model, EndPoint, MaxSize
                        ) VALUES (
                            1, @Enable, @SpamAction, @ApiKey, @Model, @EndPoint, @MaxSize
                        )
                        ON CONFLICT(RecNo) DO UPDATE SET
                            Enable = excluded.Enable,
                            SpamAction = excluded.SpamAction,
                            ApiKey = excluded.ApiKey,
                            Model = excluded.Model,
                            EndPoint = excluded.EndPoint,
                            MaxSize = excluded.MaxSize;
                    ";

                    command.Parameters.AddWithValue("@RecNo", 1);
                    command.Parameters.AddWithValue("@Enable", Enable);
                    command.Parameters.AddWithValue("@SpamAction", (int)SpamAction);
                    command.Parameters.AddWithValue("@ApiKey", ApiKey);
                    command.Parameters.AddWithValue("@Model", Model);
                    command.Parameters.AddWithValue("@EndPoint", EndPoint);
                    command.Parameters.AddWithValue("@MaxSize", MaxSize);

                    await command.ExecuteNonQueryAsync();
                }
                logger.LogInformation("OpenAI settings upserted successfully.");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to upsert OpenAI settings in database.");
                // Unlike loading, write failures are logged and then rethrown to the caller.
                throw;
            }
        }
    }
}
