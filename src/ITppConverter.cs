using System.Collections.Generic;
using Common;

namespace TppAdapter
{
	/// <summary>
	/// Conversions between TPP XML and FHIR, plus appointment mapping in both directions.
	/// </summary>
	public interface ITppConverter : IDataConverter
	{
        /// <summary>
        ///	Maps patient record list
        /// </summary>
        /// <param name="xml">TPP XML</param>
        /// <param name="organisation">The organisation the patient record list is located at, or null if for all organisations.</param>
        /// <returns>FHIR</returns>
        string PatientRecordListToFhir(string xml, object organisation);

        /// <summary>
        ///	Maps patient record lists
        /// </summary>
        /// <param name="xml">TPP XML</param>
        /// <returns>FHIR</returns>
        string PatientSearchToFhir(string xml);

		/// <summary>
		/// Maps patient Details
		/// </summary>
		/// <param name="xml">TPP XML</param>
		/// <param name="session">Clinical system session</param>
		/// <returns>FHIR</returns>
		string PatientDemographicsToFhir(string xml, ClinicalSystemSession session);

		/// <summary>
		///	Maps patient record
		/// </summary>
		/// <param name="xml">TPP XML</param>
		/// <param name="session">Clinical system session</param>
		/// <returns>FHIR</returns>
		string PatientRecordToFhir(string xml, ClinicalSystemSession session);

        ///<summary>
        /// Maps slot types available
        /// </summary>
        /// <param name="slotTypeList">The slot types to return</param>
        /// <returns>FHIR</returns>
        string SlotTypesToFhir(IEnumerable<string> slotTypeList);

        ///<summary>
        /// Maps clinic types available
        /// </summary>
        /// <param name="clinicTypeList">The clinics to return</param>
        /// <returns>FHIR</returns>
        string ClinicTypesToFhir(IEnumerable<string> clinicTypeList);

        /// <summary>
        /// Maps empty and busy appointments to FHIR resources
        /// </summary>
        /// <param name="emptySlotsXml">Empty TPP slots in XML</param>
        /// <param name="busySlotsXml">Busy TPP slots in XML</param>
        /// <param name="clinicType">the type of clinic to search for</param>
        /// <returns>FHIR</returns>
        string SlotsToFhir(string emptySlotsXml, string busySlotsXml, string clinicType);

        /// <summary>
        /// Maps booked/attended TPP appointments to FHIR resources
        /// </summary>
        /// <param name="diaryXml">TPP appointments in XML</param>
        /// <param name="clinicType">the type of clinic to search for</param>
        /// <returns>FHIR</returns>
        string AppointmentsToFhir(string diaryXml, string clinicType);

        /// <summary>
        /// Maps FHIR resource to s structured appointment object
        /// </summary>
        /// <param name="json">FHIR appointment resource in JSON</param>
        AppointmentData FhirAppointment(string json);

        /// <summary>
        /// Maps a structured appointment object to TPP XML
        /// </summary>
        string TppAppointment(AppointmentData appointment);

        /// <summary>
        /// Copies the appointment id into a structured appointment from a server response
        /// </summary>
        /// <param name="appointment">the structured appointment</param>
        /// <param name="xml">the server response</param>
        void UpdateAppointment(AppointmentData appointment, string xml);

        /// <summary>
        /// Serialises a FHIR resource passed as object.
        /// </summary>
        string SerializeResource(object resource);
        /// <summary>
        /// Converts FHIR JSON into TPP event XML for the named operation.
        /// </summary>
        string FhirToTppEvents(string json, string operation);
    }
}
