/*
 * Saves a message under the configured data root as a new .eml file in the account's INBOX folder,
 * creating the folder when missing, and returns the file's base name as the message id.
 */
using System;
using System.IO;
using Microsoft.Extensions.Configuration;
using taldalio.data;
using taldalio.utils;

namespace taldalio.services
{
    public class LocalDeliveryHandler : ILocalDeliveryHandler
    {
        private IConfiguration _config;

        public LocalDeliveryHandler(IConfiguration config)
        {
            _config = config;
        }

        public string Deliver(Account account, string mailData)
        {
            // A missing Storage:Data setting becomes an empty string, which Path.Combine skips, so
            // the path starts at the group id.
            string inboxPath = StringUtils.NormalizePath(Path.Combine(_config.GetValue<string>("Storage:Data") ?? "", account.ParentGroupId, account.Id, "INBOX"), false);
            if (!Directory.Exists(inboxPath))
            {
                Directory.CreateDirectory(inboxPath);
            }

            // Format "n" gives 32 hex digits with no hyphens, usable directly as a file name.
            string messageId = Guid.NewGuid().ToString("n");
            File.WriteAllText(StringUtils.NormalizePath(Path.Combine(inboxPath, messageId + ".eml"), true), mailData);
            return messageId;
        }
    }
}
