/*
 * Prism event whose payload type is this class itself; ModuleName is null unless set or passed in.
 */
namespace LanbeNo.Ui.Infrastructure.Events {
    using Prism.Events;

    using System.Diagnostics;

    [DebuggerStepThrough]
    public class ModuleInitializedEvent : PubSubEvent<ModuleInitializedEvent> {
		public ModuleInitializedEvent() { }

        public ModuleInitializedEvent(string name) {
            ModuleName = name;
        }

        public string ModuleName { get; set; }
    }
}
