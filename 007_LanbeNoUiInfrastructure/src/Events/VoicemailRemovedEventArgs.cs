namespace LanbeNo.Ui.Infrastructure.Events
{
    using System;
    using Welnolin.LanbeNo.DataObjects;
    /// <summary>
    /// The server object of a removed message.
    /// </summary>
    public class VoicemailRemovedEventArgs : EventArgs
    {
        public VoicemailRemovedEventArgs(DataObjectReference dataObject)
        {
            DataObject = dataObject;
        }

        public DataObjectReference DataObject { get; }

        public string ObjectId => DataObject?.ObjectId;
    }
}
