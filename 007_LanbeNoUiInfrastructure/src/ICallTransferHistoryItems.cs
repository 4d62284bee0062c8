/*
 * Defines a history of transfer destinations: each item carries an object ID, destination, name
 * and creation time, and XML serialization attributes mark Destination and Created as elements
 * under an Items root and the other members as ignored. The collection adds items, removes them by
 * destination, saves, loads and resolves them asynchronously to content items.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace LanbeNo.Ui.Infrastructure
{
    [XmlRoot(ElementName = "Items")]
    public interface ICallTransferHistoryItem
    {
        [XmlIgnore]
        string ObjectId { get; }
        [XmlIgnore]
        bool HaveObjectId { get; }

        [XmlElement(ElementName = "Destination")]
        string Destination { get; }
        [XmlIgnore]
        bool HaveDestination { get; }

        [XmlIgnore]
        string Name { get; }
        [XmlIgnore]
        bool HaveName { get; }

        [XmlElement(ElementName = "Created")]
        DateTime Created { get; }
    }

    public interface ICallTransferHistoryItems
    {
        IList<ICallTransferHistoryItem> Items { get; }

        // store item operation
        void RemoveItemsWithDestination(string destination);

        // data operations
        void Save();
        void Load();
        void Add(ICallTransferHistoryItem item);

        Task<List<IContentItem>> ResolveUsersAsync();
    }
}
