namespace Welnolin.LanbeNo.Wallboard
{
    /// <summary>
	/// Represents a Sensor.
	/// </summary>
    public sealed class WBSensor
    {
        /// <summary>
        /// The name of the sensor.
        /// </summary>
        public readonly string SensorName;

        /// <summary>
        /// A sensor must have a non-empty name, because the name is what StartMonitor sends to the
        /// server.
        /// </summary>
        internal WBSensor(string sensorName)
        {
            // Throws on a null or empty name, so a bad row from the server stops the whole
            // listing.
            Constraints.NotNullOrEmpty(sensorName, nameof(sensorName));
            SensorName = sensorName;
        }

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>A <see cref="System.String" /> that represents this instance.</returns>
        public override string ToString()
        {
            return SensorName;
        }
    }
}
