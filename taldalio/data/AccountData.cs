/*
 * Wraps a list of domain groups that starts out empty.
 */
namespace taldalio.data
{
    public class AccountData
    {
        public List<DomainGroup> DomainGroupList { get; set; } = new List<DomainGroup>();
    }
}
