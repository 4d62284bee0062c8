using Welnolin.LanbeNo.Schema;

	namespace Welnolin.LanbeNo
{
	/// <summary>
	/// Raised once an object of type T has been created.
	/// </summary>
	public delegate void WPObjectCreatedDelegate<T>(T obj) where T : WPObject;

	/// <summary>
	/// Signalled when a child object is added to the object hierarchi
	/// </summary>
	public delegate void WPObjectChildDelegate(WPObject parent, WPObject child);
}
