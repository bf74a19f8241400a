namespace zalrora.Infrastructure
{
    /// <summary>One status the address window lists: the address it carries.</summary>
    public class Status
    {
        public string Address { get; set; }
    }
}
