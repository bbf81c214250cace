/*
 * A list of MIME header entries built on CollectionBase, looked up by field name without regard to
 * case, with the first matching entry taken whenever a name appears more than once. The OnInsert,
 * OnRemove, OnSet and OnValidate hooks reject any value whose exact runtime type is not the one
 * named taldalio.mime.MimeHeader, so derived types are refused as well. Read and
 * ArrayListToHeaders fold continuation lines, which start with a space or tab, onto the line
 * before them. Each folded line then goes through MimeHeader.Parse and is added to the list. Write
 * prints each header's ToString on its own line.
 */
using System;
using System.Collections;
using System.IO;

namespace taldalio.mime;

[Serializable]
public class MimeHeaders : CollectionBase
{
    public MimeHeader this[int index]
    {
        get { return (MimeHeader)List[index]; }
        set { List[index] = value; }
    }

    public int Add(MimeHeader value)
    {
        return (List.Add(value));
    }

    public int Add(string fieldName, string fieldValue)
    {
        return Add(new MimeHeader(fieldName, fieldValue));
    }

    public int Add(string fieldName, string fieldValue, MimeHeaderParams parameters)
    {
        var header = new MimeHeader
        {
            FieldName = fieldName,
            FieldValue = fieldValue,
            Parameters = parameters
        };
        return Add(header);
    }

    public int IndexOf(MimeHeader value)
    {
        return (List.IndexOf(value));
    }

    /// <summary>
    /// Uses an ordinal case-insensitive match and skips null entries. It returns the first match,
    /// so for two "Received" headers only the earlier index is ever found, and it returns -1 when
    /// nothing matches.
    /// </summary>
    public int IndexOf(string fieldName)
    {
        for (int index = 0; index < Count; index++)
        {
            if (string.Equals(fieldName, this[index]?.FieldName, 
                    StringComparison.OrdinalIgnoreCase))
            {
                return index;
            }
        }

        return -1;
    }

    public void Insert(int index, MimeHeader value)
    {
        List.Insert(index, value);
    }

    public void Remove(MimeHeader value)
    {
        List.Remove(value);
    }

    /// <summary>
    /// Reads the entry at index and removes it by value, so List.Remove drops the first entry equal
    /// to it.
    /// </summary>
    public void Remove(int index)
    {
        List.Remove(this[index]);
    }

    public void Remove(string fieldName)
    {
        int index = IndexOf(fieldName);
        if (index > -1)
            Remove(index);
    }

    /// <summary>
    /// When the name exists, only the first matching header gets the new value and any later
    /// duplicates keep theirs. Otherwise a new header is appended at the end.
    /// </summary>
    public void AddOrReplace(string fieldName, string fieldValue)
    {
        if (IndexOf(fieldName) > -1)
        {
            MimeHeader header = GetHeaderByFieldName(fieldName);
            if (header != null)
            {
                header.FieldValue = fieldValue;
            }

            return;
        }

        Add(fieldName, fieldValue);
    }

    public bool Contains(MimeHeader value)
    {
        return (List.Contains(value));
    }

    /// <summary>
    /// Counts every match, using the culture-aware ignore-case overload of string.Compare rather
    /// than the ordinal match that IndexOf uses.
    /// </summary>
    public int HeadersCount(string fieldName)
    {
        int _result = 0;
        foreach (MimeHeader header in this)
        {
            if (string.Compare(fieldName, header.FieldName, true) == 0)
            {
                _result++;
            }
        }

        return (_result);
    }

    protected override void OnInsert(int index, object value)
    {
        // Null is rejected here before the type check runs, so an insert of null fails with
        // ArgumentException.
        if (value == null || (value.GetType() != Type.GetType("taldalio.mime.MimeHeader")))
            throw new ArgumentException("value must be of type MimeHeader", "value");
    }

    protected override void OnRemove(int index, object value)
    {
        if (value == null || (value.GetType() != Type.GetType("taldalio.mime.MimeHeader")))
            throw new ArgumentException("value must be of type MimeHeader", "value");
    }

    protected override void OnSet(int index, object? oldValue, object? newValue)
    {
        if (newValue == null || (newValue.GetType() != Type.GetType("taldalio.mime.MimeHeader")))
            throw new ArgumentException("newValue must be of type MimeHeader", "newValue");
    }

    protected override void OnValidate(object value)
    {
        if (value.GetType() != Type.GetType("taldalio.mime.MimeHeader"))
            throw new ArgumentException("value must be of type MimeHeader", "value");
    }

    /// <summary>
    /// Keeps scanning after a hit; the result is true if any entry matches, using the same
    /// comparison as HeadersCount.
    /// </summary>
    public bool HeaderExist(string fieldName)
    {
        bool _ret = false;

        foreach (MimeHeader header in this)
        {
            if (string.Compare(fieldName, header.FieldName, true) == 0)
            {
                _ret = true;
            }
        }

        return (_ret);
    }

    public MimeHeader GetHeaderByFieldName(string fieldName)
    {
        int index = IndexOf(fieldName);
        if (index > -1)
        {
            return (this[index]);
        }

        return (null);
    }

    /// <summary>
    /// Returns "" in three cases: the header is missing, the parameter is absent, or its stored
    /// value is null. Only the first header with that name is consulted.
    /// </summary>
    public string GetParameterValue(string fieldName, string paramName)
    {
        MimeHeader header = GetHeaderByFieldName(fieldName);
        if (header != null)
        {
            string? result = header.Parameters.TryGetValue(paramName, out var value) ? value : "";
            return (result == null) ? "" : result;
        }

        return ("");
    }

    public void SetParameterValue(string fieldName, string paramName, string value)
    {
        MimeHeader header = GetHeaderByFieldName(fieldName);
        // Unlike SetFieldValue, a missing header is an error here rather than a cue to add one.
        if (header == null)
            throw new MimeException("Header " + fieldName + " not found");

        header.Parameters[paramName] = value;
    }

    public string GetFieldValue(string fieldName)
    {
        MimeHeader header = GetHeaderByFieldName(fieldName);
        if (header != null)
            return header.FieldValue;

        return ("");
    }

    /// <summary>
    /// Updates the first matching header or appends a new one, which has the same effect as
    /// AddOrReplace.
    /// </summary>
    public void SetFieldValue(string fieldName, string value)
    {
        MimeHeader header = GetHeaderByFieldName(fieldName);
        if (header != null)
            header.FieldValue = value;
        else
            Add(fieldName, value);
    }

    public void Write(TextWriter sw)
    {
        foreach (MimeHeader header in this)
        {
            sw.WriteLine(header.ToString());
        }
    }

    /// <summary>
    /// Null and empty items are skipped and lines are not trimmed. Folding ["Content-Type:
    /// text/plain;", "\tcharset=utf-8"] gives one line, "Content-Type: text/plain;
    /// \tcharset=utf-8", because the continuation keeps its leading tab after the inserted space.
    /// </summary>
    public static MimeHeaders ArrayListToHeaders(ArrayList al)
    {
        ArrayList prepare = new ArrayList();
        for (int i = 0; i < al.Count; i++)
        {
            if (al[i] != null)
            {
                string? line = al[i]?.ToString();
                if (!string.IsNullOrEmpty(line))
                {
                    if (line[0] == ' ' || line[0] == '\t')
                    {
                        int lastIndex = prepare.Count;
                        // A continuation with no earlier header line cannot be folded, so the
                        // whole conversion fails before any header is built.
                        if (lastIndex == 0)
                            throw new MimeException("Error reading headers");

                        prepare[lastIndex - 1] = prepare[lastIndex - 1]?.ToString() + " " + line;
                    }
                    else
                    {
                        prepare.Add(line);
                    }
                }
            }
        }

        var headers = new MimeHeaders();
        foreach (string line in prepare)
        {
            MimeHeader newHeader = new MimeHeader();
            newHeader.Parse(line);
            headers.Add(newHeader);
        }

        return headers;
    }

    /// <summary>
    /// Trailing whitespace is trimmed first, so a line holding only spaces counts as blank. Reading
    /// stops after the first blank line, which is consumed, or at end of stream. Parsed headers are
    /// appended to whatever the list already holds.
    /// </summary>
    public void Read(TextReader sr)
    {
        string? line;

        ArrayList prepare = new ArrayList();

        do
        {
            line = sr.ReadLine();
            if (line != null)
            {
                line = line.TrimEnd();
                if (line != "")
                {
                    if (line[0] == ' ' || line[0] == '\t')
                    {
                        int lastIndex = prepare.Count;
                        if (lastIndex == 0)
                            throw new MimeException("Error reading headers");

                        prepare[lastIndex - 1] = prepare[lastIndex - 1] + " " + line;
                    }
                    else
                    {
                        prepare.Add(line);
                    }
                }
            }
        } while (!string.IsNullOrEmpty(line));


        // Parsing starts only after the whole block is read, so a misplaced continuation throws
        // before anything is added.
        foreach (string lineToParse in prepare)
        {
            MimeHeader newHeader = new MimeHeader();
            newHeader.Parse(lineToParse);
            Add(newHeader);
        }
    }
}
