/*
 * Parses comma-separated number sets such as "1,3:5,*" in two ways. SequenceToSql turns a set into
 * an SQL WHERE fragment over Uid or RecNo, and GetNumbersFromSequence expands it into a list of
 * numbers. Both treat "n:m" as an inclusive range, "*" as maxNumber (or 0 at the start of a
 * range), and clamp range ends to maxNumber. Any failure is replaced by a plain Exception with a
 * fixed message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace taldalio.data
{
    public class SequenceParser : ISequenceParser
    {
        /// <summary>
        /// With a null list the numbers are matched against Uid. Otherwise each number is a 1-based
        /// position in imapItems and is replaced by that item's RecNo. Example with a null list and
        /// maxNumber 10: "2,4:6" builds " OR (Uid=2) OR (Uid BETWEEN 4 AND 6)".
        /// </summary>
        public string SequenceToSql(string sequence, long maxNumber, List<ImapItem> imapItems)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                List<string> sequences = sequence.Split(',').ToList();
                foreach (string subSequence in sequences)
                {
                    string trimmed = subSequence.Trim();
                    if (trimmed.IndexOf(':') > -1)
                    {
                        string[] parts = trimmed.Split(':');
                        long first = 0;
                        long second = 0;
                        if (parts[0].Trim() == "*")
                        {
                            // A "*" at the start of a range becomes 0, so "*:3" covers 0 to 3.
                            first = 0;
                        }
                        else
                        {
                            first = Convert.ToInt64(parts[0].Trim());
                        }

                        if (parts[1].Trim() == "*")
                        {
                            // With maxNumber 0 the adjustment below is skipped, so "5:*" gives the
                            // range 5 to 0, which matches nothing.
                            second = maxNumber;
                            // "n:*" with n above the highest number is that highest number.
                            if (first > second && second > 0) first = second;
                        }
                        else
                        {
                            second = Convert.ToInt64(parts[1].Trim());
                        }
                        // Only the upper bound is clamped; a lower bound above maxNumber is left
                        // as it is unless the upper bound is "*".
                        if (second > maxNumber) second = maxNumber; // Ensure we do not exceed the max number

                        // Map UIDs to RecNos when list is supplied
                        if (imapItems != null && imapItems.Count > 0)
                        {
                            // The value is used as a 1-based index, so it must lie between 1 and
                            // imapItems.Count. Anything else fails the lookup and surfaces as the
                            // generic parse error.
                            first = imapItems[(int)first - 1].RecNo; // Convert UID to RecNo
                            if (second < maxNumber)
                            {
                                second = imapItems[(int)second - 1].RecNo; // Convert UID to RecNo
                            }
                            else
                            {
                                // An upper end at or above maxNumber is not looked up and maps to
                                // the last item's RecNo instead.
                                second = imapItems[imapItems.Count - 1].RecNo; // Set to the last RecNo
                            }
                        }

                        // A non-null but empty list skips the mapping yet still selects the RecNo
                        // column, so the raw numbers are compared with RecNo. Reversed bounds such
                        // as "6:4" are kept as written and produce a BETWEEN that matches nothing.
                        sb.Append(imapItems == null ? $" OR (Uid BETWEEN {first} AND {second})" : $" OR (RecNo BETWEEN {first} AND {second})");
                    }
                    else
                    {
                        // Unlike range ends, single values are not clamped to maxNumber.
                        long valueAsLong = trimmed == "*" ? maxNumber : Convert.ToInt64(trimmed);

                        if (imapItems != null)
                        {
                            // Map UID to RecNo when list is supplied
                            valueAsLong = imapItems[(int)valueAsLong - 1].RecNo;
                        }

                        sb.Append(imapItems == null ? $" OR (Uid={valueAsLong})" : $" OR (RecNo={valueAsLong})");
                    }
                }

                string strSequence = sb.ToString().Trim();
                // Every part was prefixed with " OR ", so after Trim the text starts with "OR ".
                // Cutting that off leaves a usable fragment.
                if (strSequence.StartsWith("OR "))
                {
                    strSequence = strSequence.Substring(3).Trim(); // Remove leading "OR "
                }

                return strSequence;
            }
            catch
            {
                throw new Exception("Error parsing the sequence");
            }
        }

        /// <summary>
        /// Expands the set without mapping, sorting or removing duplicates. With maxNumber 5,
        /// "1:3,7,2" gives 1, 2, 3, 7, 2. The range is clamped, but the single 7 is not, and 2
        /// appears twice.
        /// </summary>
        public List<long> GetNumbersFromSequence(string sequence, long maxNumber)
        {
            try
            {
                List<long> result = new List<long>();

                List<string> sequences = sequence.Split(',').ToList();
                foreach (string subSequence in sequences)
                {
                    string trimmed = subSequence.Trim();
                    if (trimmed.IndexOf(':') > -1)
                    {
                        string[] parts = trimmed.Split(':');
                        long first = 0;
                        long second = 0;
                        if (parts[0].Trim() == "*")
                        {
                            first = 0;
                        }
                        else
                        {
                            first = Convert.ToInt64(parts[0].Trim());
                        }

                        if (parts[1].Trim() == "*")
                        {
                            second = maxNumber;
                            if (first > second && second > 0) first = second;
                        }
                        else
                        {
                            second = Convert.ToInt64(parts[1].Trim());
                        }
                        if (second > maxNumber) second = maxNumber; // Ensure we do not exceed the max number

                        // Every number in the range is added, so a wide range gives an equally
                        // long list. Reversed bounds add nothing.
                        for (long l = first; l <= second; l++)
                        {
                            result.Add(l); // Add each number in the range to the result list
                        }
                    }
                    else
                    {
                        long valueAsLong = trimmed == "*" ? maxNumber : Convert.ToInt64(trimmed);

                        result.Add(valueAsLong); // Add the single number to the result list
                    }
                }

                return result; // Return the list of numbers
            }
            catch
            {
                throw new Exception("Error parsing the sequence");
            }
        }
    }
}
