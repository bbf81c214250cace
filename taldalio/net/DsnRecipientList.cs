/*
 * A list of DsnRecipient that converts to and from a comma-separated string of the recipients'
 * pipe forms. It also looks up entries by address, ignoring case.
 */
namespace taldalio.net;

public class DsnRecipientList : List<DsnRecipient>
{
    public override string ToString()
    {
        List<string> items = new();
        foreach (DsnRecipient recip in this)
        {
            items.Add(recip.ToString());
        }

        return string.Join(",", items.ToArray());
    }

    public void FromCommaString(string str)
    {
        Clear();
        // Each comma-separated piece becomes one recipient. An empty string yields one recipient
        // with an empty Address.
        string[] items = str.Split(",");
        foreach (string item in items)
        {
            Add(DsnRecipient.Parse(item));
        }
    }

    public string GetCommaSeparatedAddresses()
    {
        List<string> items = [];
        foreach (DsnRecipient recip in this)
        {
            items.Add(recip.Address);
        }

        return string.Join(",", items.ToArray());
    }

    public string[] GetAddresses()
    {
        List<string> list = [];
        foreach (DsnRecipient rcpt in this)
        {
            list.Add(rcpt.Address);
        }

        return list.ToArray();
    }

    /// <summary>
    /// Compares addresses ignoring case and returns the first match, or -1 when none matches.
    /// </summary>
    public int IndexOf(string address)
    {
        for (int i = 0; i < Count; i++)
        {
            if (string.Compare(this[i].Address, address, true) == 0)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Removes only the first match. An address that is not in the list throws.
    /// </summary>
    public void RemoveByAddress(string address)
    {
        int i = IndexOf(address);
        if (i == -1)
        {
            throw new Exception("Item not found");
        }

        RemoveAt(i);
    }
}
