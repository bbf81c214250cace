/*
 * Holds a recipient's address, original-recipient value and notify value, and converts them to and
 * from a pipe-separated string. In that string the notify part uses '^' in place of commas.
 */
namespace taldalio.net;

public class DsnRecipient
{
    public string Address { get; set; } = "";

    public string Orcpt { get; set; } = "";

    private string notify = "";
    public string Notify
    {
        get
        {
            // Example: a stored "success^failure" reads back as "SUCCESS,FAILURE"; an upper-case
            // copy is made on every read.
            return notify.ToUpper().Replace('^', ',');
        }

        set
        {
            notify = value;
        }
    }

    public DsnRecipient(string address)
    {
        Address = address;
    }

    public DsnRecipient()
    {
        
    }

    public static DsnRecipient Parse(string str)
    {
        DsnRecipient recipient = new();
        string[] items = str.Split('|');

        // Fields are filled by piece count; "a|b" sets Address and Orcpt. More than three pieces
        // leaves every field empty.
        switch (items.Length)
        {
            case 3:
                recipient.Address = items[0].Trim();
                recipient.Orcpt = items[1].Trim();
                recipient.Notify = items[2].Trim();
                break;
            case 2:
                recipient.Address = items[0].Trim();
                recipient.Orcpt = items[1].Trim();
                break;
            case 1:
                recipient.Address = items[0].Trim();
                break;
            default:
                break;
        }

        return recipient;
    }

    public override string ToString()
    {
        // Uses the raw field; for example, "a||success,delay" becomes "a||success^delay", so that
        // it can sit inside a comma-separated list.
        return $"{Address}|{Orcpt}|{notify.Replace(',', '^')}";
    }
}
