/*
 * Configurable action that runs a shell command for an entity. ShouldExecute evaluates the
 * optional precondition script against the entity. Execute expands the ShellExec template against
 * the same entity and hands the resulting command line to the platform's operating-system layer.
 * The action type is stored as a reference to a custom-action-type object and exposed through its
 * name.
 */
using System;
using System.Collections.Generic;

using Welnolin.LanbeNo.WellKnown;

namespace Welnolin.LanbeNo.DataObjects.Classes
{
    public sealed class CustomActionDataObject : DataObject, ICustomAction
    {
        public const string NAME = "custom-action";

        public CustomActionType ActionType
        {
            // Builds the type from the referenced object's id. The setter stores a reference whose
            // id is the type's Name, so the two round-trip through that id.
            get => new CustomActionType(ActionTypeReference.ObjectId);
            set => ActionTypeReference = new DataObjectReference(Context, CustomActionTypeDataObject.NAME, value.Name);
        }

        public DataObjectReference ActionTypeReference
        {
            get => this.GetDataObjectReferenceSafe(DataAttributes.CustomAction.ActionType);
            set => this.SetDataObjectReference(DataAttributes.CustomAction.ActionType, value);
        }

        public string Preconditions
        {
            get => GetStringSafe(DataAttributes.CustomAction.Preconditions);
            set => this.SetString(DataAttributes.CustomAction.Preconditions, value);
        }

        public string ShellExec
        {
            get => GetStringSafe(DataAttributes.CustomAction.ShellExec);
            set => this.SetString(DataAttributes.CustomAction.ShellExec, value);
        }

        internal CustomActionDataObject(WPContext cx, DataObjectContext _cx) : base(cx, _cx, NAME)
        {
        }

        internal CustomActionDataObject(WPContext cx, DataObjectContext _cx, string id,
            IReadOnlyList<DataAttribute> attributes) : base(cx, _cx, NAME, id, attributes)
        {
        }

        public WPResult Execute(IEntity entity)
        {
            Constraints.NotNull(entity, nameof(entity));

            string programAndArguments = WPShellScript.Expand(ShellExec, entity);
            // An empty expansion returns a Fail result without calling the operating system.
            if (String.IsNullOrEmpty(programAndArguments))
                return new WPResult(ErrorCode.Fail, "nothing to execute");

            // ActionType.IsEvent is passed as the second ShellExec argument.
            return Platform.Current.OperatingSystem.ShellExec(programAndArguments, ActionType.IsEvent);
        }

        public bool ShouldExecute(IEntity entity)
        {
            Constraints.NotNull(entity, nameof(entity));

            string pre = Preconditions;

            // With no precondition the action always qualifies.
            if (String.IsNullOrEmpty(pre))
                return true;

            return WPShellScript.Evaluate(pre, entity);
        }
    }
}
