/*
 * Gathers file-system and bookkeeping helpers. They build folder and file names for accounts and
 * domain groups, create and wipe their directories, and read and write stored timestamps for
 * maintenance tasks and server start.
 */
using System;

namespace taldalio.data;

public interface IHelpers {
    /// <summary>
    /// Defaults to the INBOX mailbox, with createIfDoesNotExist set to true.
    /// </summary>
    string GenerateFolderName(Account account, string mailboxName = "INBOX", bool createIfDoesNotExist = true);
    string GenerateDomainGroupFolderName(string groupId);
    string GetMailboxRoot(Account account);
    string GenerateEmailFileName(Account account, string uidl, string mailboxName = "INBOX");
    void WipeDomainGroup(string groupId);
    void WipeAccount(string groupId, string userId);
    string GetLocalhost();
    void AddDirectoriesForNewAccount(Account account);
    void AddDirectoryForNewDomainGroup(string groupId);
    Task<DateTime> GetLastAdjustmentDateAsync();
    Task SetLastAdjustmentDateAsync(DateTime date);
    Task<DateTime> GetAbuseDbLastUpdateDateAsync();
    Task SetAbuseDbLastUpdateDateAsync(DateTime date);
    Task<DateTime> GetLastAutolockoutCleanupDateAsync();
    Task SetLastAutolockoutCleanupDateAsync(DateTime date);

    Task<DateTime> GetLastServerStartDateTimeAsync();
    Task SetLastServerStartDateTimeAsync(DateTime date);
}
