/*
 * Outcome of a call-status query: success, status text or error.
 */
namespace ConnectIVRTester
{
    public class TwilioCallStatusResult
    {
        public bool Success { get; set; }
        public string? Status { get; set; }
        public string? ErrorMessage { get; set; }
    }
}
