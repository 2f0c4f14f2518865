namespace Elravo.ServiceApi
{
    public enum SchedulingMode
    {
        /// <summary>Repeat every Intervall seconds (the default).</summary>
        INTERVAL = 0,

        /// <summary>Daily at Time when set, otherwise every Intervall seconds.</summary>
        AUTO,

        /// <summary>Run once more when due, then leave the scheduler.</summary>
        Done
    }
}
