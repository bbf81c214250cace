/*
 * Turns an IMAP sequence set, bounded by maxNumber, into either a list of numbers or an SQL
 * condition.
 */
using System.Collections.Generic;

namespace taldalio.data;

public interface ISequenceParser {
    List<long> GetNumbersFromSequence(string sequence, long maxNumber);
    string SequenceToSql(string sequence, long maxNumber, List<ImapItem> imapItems);
}
