using System;
using System.ComponentModel;

namespace Welnolin.LanbeNo
{

/// <summary>
/// All WP objects implement this interface.
/// </summary>
public interface IObject : IEntity, INotifyPropertyChanged
{
	/// <summary>
	/// Object ID in the for of type:number, e.g. "user:1", "contact:25".
	/// Can later be resolved using the object factory.
	/// </summary>
	String ObjectId { get; }

	/// <summary>
	/// Object type. e.g. "user", "contact", "phoneNumber", etc.
	/// </summary>
	String ObjectType { get; }

	/// <summary>
	/// Client custom object. This value will never be touched by the API core.
	/// The type of the object is subject to availability in the context (e.g. 
	/// marked as serializable by the component itself for cloning purposes).
	/// The component must null check both getter and setter at all time.
	/// </summary>
	Object UserToken { get; set; }
}
}
