namespace Common.Driver
{
    /// <summary>
    /// Instrument types as the header of a LORVENEX I frame carries them. Types above cloudrunner,
    /// but for the two Acquire types, answer their whole info in one reply.
    /// </summary>
    public static class INSTRTYPE
    {
        public const byte reception = 0;
        public const byte colorGuide340 = 1;
        public const byte microtrigloss = 2;
        public const byte colorGuideSphere = 3;
        public const byte wavescan = 4;
        public const byte tempgard = 5;
        public const byte hazegard = 6;
        public const byte acquire_Rx = 7;
        public const byte microgloss = 8;
        public const byte microwavescan = 9;
        public const byte spectroguide = 10;
        public const byte wavescandual = 11;
        public const byte cloudrunner = 12;
        public const byte acquire_2 = 13;
        public const byte acquire_Standard = 14;
    }
}
