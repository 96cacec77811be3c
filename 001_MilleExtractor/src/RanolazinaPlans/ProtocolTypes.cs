namespace RanolazinaPlans
{
    public static class ProtocolTypes
    {
        /// <summary>The drug whose therapy plans the service lists.</summary>
        public enum ProtocolStatus
        {
            Ranolazina,
            Ticagrelor,
            InibitoriPCSK9
        }
    }
}
