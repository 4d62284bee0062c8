using System;

namespace Welnolin.LanbeNo
{
/// <summary>
/// Interface for implementing custom actions to be executed in given situations, set through the method
/// <see cref="ICustomAction.ShouldExecute"/>.
/// </summary>
public interface ICustomAction
{
	/// <summary>
	/// The custom action type represented by this object.
	/// </summary>
	CustomActionType ActionType { get; }

	/// <summary>
	/// The common name of this custom action. A default name is provided by the <see cref="CustomActionType"/> object.
	/// </summary>
	String CommonName { get; }

	/// <summary>
	/// A unique identifier for this custom action. Identifiers are validated as to not contain nil GUID and have length
	/// between min and max length constraints.
	/// </summary>
	String ObjectId { get; }

	/// <summary>
	/// Execute the logic that is related to the custom action. The generic type <see cref="IEntity"/> is set on execution
	/// time, the physical sub type differs depending on the triggering the condition. Use the <see cref="IEntity.ObjectType"/>
	/// member to determine the concrete runtime type.
	/// </summary>
	///
	/// <example>
	/// Handle an WPIncommingCallEvent entity:
	///	<code escaped="true">
	///	public WPResult Execute(IEntity iEntity) 
	///	{
	///		WPIncommingCallEvent entity = iEntity as WPIncommingCallEvent;
	///		if(entity == null)
	///		{
	///			// Handle invalid entity
	///			// ...
	///		}
	///		// Do work with entity
	///		// ...
	///	}
	/// </code>
	/// </example>
	///
	/// <param name="entity">The generic entity.</param>
	/// <returns>The work result, typically <c>WPResult.Success</c>.</returns>
	WPResult Execute(IEntity entity);


	/// <summary>
	/// Determine if the action should be performed at the current point of execution. Evaluates if the value of <paramref name="entity"/>
	/// satisfies this custom actions execution criteria.
	/// </summary>
	///
	/// <example>
	/// Criteria for an WPIncommingCallEvent with state ringing:
	/// <code escaped="true">
	/// public bool ShouldExecute(IEntity entity)
	/// {
	/// 	WPIncommingCallEvent value = entity as WPIncommingCallEvent;
	///		if (value == null)
	///		{
	///			// Handle invalid entity
	/// 		// ...
	/// 		return false;
	///		}
	///		
	///		if (value.State == SPCallState.Ringing)
	///			return true;
	///		
	///		// ...
	///		return false;
	/// }
	/// </code>
	/// </example>
	///
	/// <param name="entity">The entity of executed in context of this criteria.</param>
	/// <returns>True if we should execute otherwise false.</returns>
	bool ShouldExecute(IEntity entity);
}
}
