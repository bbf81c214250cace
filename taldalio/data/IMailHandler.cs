/*
 * Declares the mail storage and delivery contract. Incoming messages are written into account
 * folders, and outgoing ones go into either the delivery queue or the mailbag delivery queue.
 * Delivery items are fetched in batches sized by maxDeliveryThreads and then passed to
 * StartDeliveryAsync, EndDeliveryAsync and RetryDeliveryItemAsync. The IMAP side keeps per-folder
 * UID counters and flags and selects messages with SQL condition strings, such as those returned
 * by ISequenceParser.SequenceToSql and IImapUtils.MakeSqlString. The POP side lists IPopItem
 * entries and purges messages given such a list.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace taldalio.data;

public interface IMailHandler {
    List<IPopItem> RetrievePopItems(Account account);
    int PurgePopMessages(Account account, List<IPopItem> popItems);
    Task AdjustMailboxesAsync();
    void CreateProtocolLogsDirectory();
    void ClearProtocolLogs();
    Task<string> DeliverMailToMailboxAsync(Account account, string folderName, string mailData, string fromAddress);
    void AppendToDeliveryQueue(string mailFrom, string rcptTo, string msgData);
    void AppendToMailbagDeliveryQueue(string mailFrom, MailbagRecipient recipient, string msgData);
    Task<List<IDeliveryItem>> GetDeliveryItemsAsync(int maxDeliveryThreads);
    Task StartDeliveryAsync(IDeliveryItem item);
    Task EndDeliveryAsync(IDeliveryItem item, bool deleting);
    Task RetryDeliveryItemAsync(IDeliveryItem item);
    Task<List<DisplayDeliveryItem>> GetDisplayDeliveryItemsAsync();
    Task DeleteDeliveryItemAsync(int recNo);
    void WipeOutbox();
    int GetCountOfMessages(Account account, string folderName);
    int GetUidlValidity(Account account, string folderName);
    int GetUidNext(Account account, string folderName);
    void IncrementUidNext(Account account, string folderName);
    void IncrementUidValidity(Account account, string folderName);
    void SetUidNext(Account account, string folderName, int uidNext);
    Task DeleteFolderAsync(Account account, string folderName);
	Task DeleteMailboxAsync(Account account);
	List<ImapItem> GetImapItems(Account account, string folderName);
	/// <summary>
	/// Returns five mailbox counters at once through out parameters, matching the UIDVALIDITY,
	/// EXISTS, RECENT, UNSEEN and UIDNEXT values an IMAP SELECT response reports.
	/// </summary>
	void GetImapMailboxInfo(Account account, string folderName, out int uidlValidity, out int exists, out int recent, out int unseen, out int uidNext);
	void ResetRecent(Account account, string folderName);
	void RetrieveFlags(string uidl, out bool seen, out bool answered, out bool flagged, out bool deleted, out bool draft);
	/// <summary>
	/// flags holds IMAP flag names, sqlCondition selects the target messages, and the boolean onoff
	/// says whether the flags are set or cleared.
	/// </summary>
	int SetTheFlags(Account account, string folderName, string[] flags, string sqlCondition, bool onoff);
	void SetSeenFlag(string uidl);
	void GetSimpleFetchItems(string sqlCondition, Account account, string folderName, List<ImapItem> imapItems, out List<FetchItem> fetchItems, out List<int> orphanedItems);
	int DeleteMessagesFromDatabase(List<int> recNos);
	void RenameMailbox(Account account, string oldFolderName, string newFolderName);
	void CopyMessages(Account account, string srcFolder, string destFolder, List<int> recNos);
	DateTime GetInternalDate(Account account, int uid, string folderName);
	string GetMessageHeaders(Account account, int uid, string folderName);
	string GetMessageBody(Account account, string uidl, string folderName);
	List<int> GetSearchResults(Account account, string folderName, string sqlString);
    Task<string> GetDeliveryHistoryAsync(int recNo);
}
