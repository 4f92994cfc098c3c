/*
 * Outcome of placing a call: success, call Sid or error, plus limit, key and remaining-count
 * indicators.
 */
namespace ConnectIVRTester
{
    public class TwilioCallResult
    {
        public bool Success { get; set; }
        public string? CallSid { get; set; }
        public string? ErrorMessage { get; set; }
        public bool LimitReached { get; set; }
        public bool InvalidKey { get; set; }
        public int? Remaining { get; set; }
    }
}
