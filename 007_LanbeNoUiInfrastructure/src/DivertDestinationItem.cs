namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// One entry of a diversion destination list: its title, kind and, for a dynamic field, the
    /// address.
    /// </summary>
    public class DivertDestinationItem
    {
        public string Title { get; set; }

        public DivertDestinationType DestinationType { get; set; }

        public string Destination { get; set; }

        public bool HaveDestination => !string.IsNullOrWhiteSpace(Destination);

        public override string ToString() => Title;
    }
}
