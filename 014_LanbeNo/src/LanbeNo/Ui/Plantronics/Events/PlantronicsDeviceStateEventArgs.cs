/*
 * Event data that carries a Plantronics device state, fixed when built; the parameterless
 * constructor chains to pass Unknown.
 */
namespace LanbeNo.Ui.Plantronics.Events
{
    using System;
    using LanbeNo.Ui.Plantronics.Defenitions;
    internal class PlantronicsDeviceStateEventArgs : EventArgs
    {       

        public PlantronicsDeviceStateEventArgs() : this(PlantronicsDeviceState.Unknown)
        {
        }

        public PlantronicsDeviceStateEventArgs(PlantronicsDeviceState state)
        {
            this.State = state;
        }


        /// <summary>
        /// Get-only, so every handler sees the value set in the constructor.
        /// </summary>
        public PlantronicsDeviceState State { get; }
    }
}
