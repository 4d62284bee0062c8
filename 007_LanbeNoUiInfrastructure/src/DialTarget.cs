namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// A search text that can be dialled as it is, offered beside the search results.
    /// </summary>
    public class DialTarget
    {
        public DialTarget(string destination, string name = null)
        {
            Destination = destination;
            Name = name;
        }

        public string Destination { get; }

        public string Name { get; }
    }
}
