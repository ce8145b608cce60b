/*
 * Plain data holder for an appointment: its id, patient id, a cancellation flag, a reason and an
 * untyped Fhir object.
 */
namespace TppAdapter
{
    /// <summary>
    /// More JSON serialisation stuff.
    /// </summary>
    public class AppointmentData
    {
        public string Id { get; set; }
        public string PatientId { get; set; }

        public bool IsCancelled { get; set; }
        public string Reason { get; set; }

        public object Fhir { get; set; }
    }
}
