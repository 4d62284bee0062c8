using System;

namespace Welnolin.LanbeNo
{

/// <summary>
/// Something the server identifies by type and id, e.g. a WP object or a data object.
/// </summary>
public interface IEntity
{
	String ObjectId { get; }

	String ObjectType { get; }
}

}
