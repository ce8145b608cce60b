using System.Collections.Generic;
using Hl7.Fhir.Model;
using System.Xml.Linq;
using System;
using Fhir3;


namespace TppAdapter.Fhir3
{
    public partial class AppointmentInfo3 : AppointmentInfo
    {
        /// <summary>
        /// add an 'AppointmentStatus' extension to a resource containing the TppStatus
        /// </summary>
        public void AddExtensionsToResource(DomainResource resource)
        {
            // Records the unmapped local status text so detail lost by FhirAppointmentStatus can
            // still be read from the resource.
            FhirUtils3.TryAddExtension(resource, "http://fhir.healthvendor.example/appointmentStatus", this.Status);
        }
    }
}
