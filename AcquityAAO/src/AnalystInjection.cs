namespace Talrelor.ACQUITY
{
    /// <summary>
    /// One injection of a batch: its well, volume in microlitres and plate.
    /// </summary>
    public class AnalystInjection
    {
        /// <summary>
        /// The injection made when the batch names none: 10 uL from well A,1 of the ANSI 96-well
        /// plate in position 1.
        /// </summary>
        public AnalystInjection()
            : this("A,1", 10f, "ANSI-96well2mL", "1")
        {
        }

        public AnalystInjection(string location, float volume, string plateCode, string platePosition)
        {
            Location = location;
            Volume = volume;
            PlateCode = plateCode;
            PlatePosition = platePosition;
        }

        public bool Injected { get; set; }

        public string Location { get; private set; }

        public float Volume { get; private set; }

        public string PlateCode { get; private set; }

        public string PlatePosition { get; private set; }
    }
}
