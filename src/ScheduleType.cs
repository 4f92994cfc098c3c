namespace ConnectIVRTester
{
    // How often a scheduled batch run fires: once at SingleDateTime, or every day or week at its
    // time of day.
    public enum ScheduleType
    {
        Single,
        Daily,
        Weekly
    }
}
