/*
 * Abstract base for event packages, adding nothing to SchemaBase.
 */
namespace LanbeNo.Ui.Sennheiser.Packages.Events {
  public abstract class EvtBase : SchemaBase {
  }
}
