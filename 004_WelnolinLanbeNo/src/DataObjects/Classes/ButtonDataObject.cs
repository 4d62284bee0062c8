/*
 * Typed view of a "button" data object. It exposes a read-only description and an activation call
 * that asks the core to invoke the object's "fnActivate" function attribute.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

using Welnolin.LanbeNo.WellKnown;

namespace Welnolin.LanbeNo.DataObjects.Classes
{
    public sealed class ButtonDataObject : DataObject
    {
        public const string NAME = "button";

        public string Description => GetStringSafe(DataAttributes.Button.Description);

        internal ButtonDataObject(WPContext cx, DataObjectContext _cx) : base(cx, _cx, NAME)
        {
        }

        internal ButtonDataObject(WPContext cx, DataObjectContext _cx, string id,
          IReadOnlyList<DataAttribute> attributes) : base(cx, _cx, NAME, id, attributes)
        {
        }

        public async Task<WPResult> ActivateAsync()
        {
            // Invokes the function with this object and its own DataObjectContext, and returns
            // only the Result member of the invocation outcome.
            return (await Context.Core.InvokeDataObjectAsync(this, new DataAttribute("fnActivate", DataAttributeType.Function), null, DataObjectContext)).Result;
        }

        protected override void OnAttributeChanged(string name)
        {
            // A Description change raises only the Description notice and skips the base handler;
            // every other attribute goes to the base.
            if (name == DataAttributes.Button.Description)
                InvokePropertyChanged(nameof(Description));
            else
                base.OnAttributeChanged(name);

        }
    }
}
