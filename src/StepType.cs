namespace ConnectIVRTester
{
    /// <summary>
    /// What a script step does. Script files store the name as text, and Numeric comes first so a
    /// new Step starts as Numeric.
    /// </summary>
    public enum StepType
    {
        Numeric,
        Voice,
        HangUp
    }
}
