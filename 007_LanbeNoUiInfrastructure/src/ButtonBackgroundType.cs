namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// Offers a few different visual styles for a button
    /// </summary>
    public enum ButtonBackgroundType
    {
        /// <summary>
        /// Default visual ( White Backdrop, Blue Border )
        /// </summary>
        Default,

        /// <summary>
        /// Constructing visual with a constructive background ( Light Green Backdrop, Blue Border )
        /// </summary>
        Constructive,
        
        /// <summary>
        /// A visual indicating danger for the user ( Red Backdrop, Red Border )
        /// </summary>
        Destructive,

        /// <summary>
        /// A visual that will direct the users attention ( Light Orange Backdrop, Blue Border )
        /// </summary>
        Important
    }

}
