namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// The last number dialled, with the name it was dialled under.
    /// </summary>
    public class DialerHistoryItem
    {
        public static readonly DialerHistoryItem Empty = new DialerHistoryItem(string.Empty, string.Empty);

        public DialerHistoryItem(string name, string destination)
        {
            Name = name;
            Destination = destination;
        }

        public string Name { get; }

        public string Destination { get; }

        public bool IsEmpty => string.IsNullOrEmpty(Destination);
    }
}
