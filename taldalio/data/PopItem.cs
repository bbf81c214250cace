/*
 * Plain holder for one POP message's UIDL, size and deletion flag.
 */
namespace taldalio.data
{
    public class PopItem : IPopItem
    {
        public string UIDL { get; set; }
        public int Size { get; set; }
        public bool Deleted { get; set; }
    }
}
