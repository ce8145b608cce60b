/*
 * Turns FHIR DSTU1 resources into TPP event XML. Create(Condition) adds one clinical-code entry
 * and dates the XML by the condition's asserted date. Create(entries) finds the encounter,
 * converts the entries, and dates the XML by the encounter period. FromFhir sends blood pressure
 * readings through a linker that can hold entries across iterations, and sends every other entry
 * through ToElement. ToElement tries each As* builder in a fixed order, and each builder returns
 * null for a resource it does not handle. Entries build up through AddEntry until ToXml writes
 * them.
 */
extern alias Dstu1;
using Hl7.Fhir.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Common;
using Fhir1;
using ClinicalCodeMapping;

namespace TppAdapter.Fhir1
{
	using Dstu1::Hl7.Fhir.Model;
	public class TppEvents1 : TppEvents
	{
		/// <summary>
		/// Conditions without a preferred coding are still accepted here, because AddCondition
		/// turns allowUncoded on and a comment-note code is used instead.
		/// </summary>
		public static string Create(Condition condition)
		{
			var events = new TppEvents1();
			events.AddCondition(condition);
			return events.ToXml(condition.DateAsserted);
		}

        public static string Create(IEnumerable<BundleEntry> entries)
        {
            var events = new TppEvents1();
            // Cast throws InvalidCastException if any entry is not a ResourceEntry, so a mixed
            // bundle fails before any conversion.
            var fhirEntries = entries.Cast<ResourceEntry>().ToList();
            // The encounter is needed only for its period, which becomes the event date as
            // yyyy-MM-ddTHH:mm:ss.
            var encounter = FhirUtils.CheckEntriesAndGetEncounter(fhirEntries, true);
            events.FromFhir(fhirEntries);
			return events.ToXml(FhirUtils.ToDateOrDateTimeString(encounter.Period, "yyyy-MM-ddTHH:mm:ss")); 
        }

        private void FromFhir(List<ResourceEntry> fhirEntries)
        {
            // One linker serves the whole pass so blood pressure entries seen earlier can be
            // paired with later ones.
            var bloodPressureLink = new BloodPressureLinkByParent();
            foreach (var entry in fhirEntries.Where(FhirUtils.ResourcesToTransform))
            {
                if (BloodPressureLink.IsBloodPressure(entry))
                {
                    var replacement = bloodPressureLink.TryToLinkWith(entry);
                    // A null result adds nothing for this entry yet; whatever is still held is
                    // recovered from GetOrphans after the loop.
                    if (replacement != null)
                    {
                        foreach (var newEntry in replacement)
                        {
                            // Linked replacements go straight to AddObservation and skip
                            // ToElement's type dispatch.
                            AddObservation(newEntry.Resource);
                        }
                    }
                }
                else
                {
                    // The full entry list goes along so prescriptions and documents can find their
                    // Medication and Binary resources.
                    AddElement(entry.Resource, fhirEntries);
                }
            }

            // Runs only after every entry has been seen, so unpaired blood pressure readings are
            // still written as plain observations.
            foreach (var entry in bloodPressureLink.GetOrphans())
            {
                AddObservation(entry.Resource);
            }
        }

        private void AddElement(Resource resource, List<ResourceEntry> entries)
        {
            AddEntry(ToElement(resource, entries));
        }

        /// <summary>
        /// The first builder that returns a non-null element wins, so the order here decides the
        /// output for each resource type. A resource that no builder accepts reaches AsDocument,
        /// which returns null for it.
        /// </summary>
        private static XElement ToElement(Resource resource, List<ResourceEntry> entries)
        {
            var element = AsCondition(resource);
            if (element is not null)
            {
                return element;
            }

            element = AsObservation(resource);
            if (element is not null)
            {
                return element;
            }

            element = AsAllergy(resource);
            if (element is not null)
            {
                return element;
            }

            element = AsPrescription(resource, entries);
            if(element is not null)
            {
                return element;
            }

            element = AsImmunization(resource);
            if(element is not null)
            {
                return element;
            }

            return AsDocument(resource, entries);
        }

        private void AddCondition(Resource condition)
        {
            AddEntry(AsCondition(condition, allowUncoded: true));
        }

        private void AddObservation(Resource observation)
        {
            AddEntry(AsObservation(observation));
        }

        /// <summary>
        /// With allowUncoded the preferred-scheme lookup may fail and fall back to a comment-note
        /// coding. Otherwise GetCodeType is given the resource Id. In both cases no episodicity is
        /// written.
        /// </summary>
        private static XElement AsCondition(Resource resource, bool allowUncoded = false)
        {
            var condition = resource as Condition;
            if (condition is null)
            {
                return null;
            }

            Coding code;
            if (allowUncoded)
            {
                code = condition.Code.FindPreferredScheme(TppConverter.PreferredCoding)
                    ?? CommentNote();
            }
            else
            {
                code = condition.Code.GetCodeType(TppConverter.PreferredCoding, resource.Id);
            }
            return ClinicalCodeElement(code, condition.Notes, null);
        }

        private static Coding CommentNote()
        {
            return FhirUtils.CreateCoding(TppConverter.PreferredCoding, TppConverter.CommentNoteCode(), "Comment note", UriKind.Relative);
        }

        private static XElement AsObservation(Resource resource)
        {
            var observation = resource as Observation;
            if (observation is null)
            {
                return null;
            }

            // The value is passed only when it is a Quantity; any other value type becomes null
            // and adds no Value or Units elements. With no preferred coding, the name falls back
            // to a narrative element.
            return ClinicalCodeElement(
                observation.Name,
                observation.Comments,
                resource.GetStringExtension(TppConverter.EpisodicityExtension),
                observation.Value as Quantity);
        }

        private static XElement AsAllergy(Resource resource)
        {
            var allergy = resource as AllergyIntolerance;
            if (allergy is null)
            {
                return null;
            }

            // These arguments match the overload that takes an id, so allergies go through
            // GetCodeType and never fall back to a narrative element.
            var element = ClinicalCodeElement(
                resource.GetCodeableConceptExtension("http://fhir.mireto.com/codeList"),
                allergy.GetStringExtension("http://fhir.mireto.com/notes"),
                allergy.Id,
                resource.GetStringExtension(TppConverter.EpisodicityExtension));

            // An empty Allergy child marks the clinical code as an allergy.
            element.Add(new XElement("Allergy"));
            return element;
        }

        private static XElement AsImmunization(Resource resource)
        {
            var immunisation = resource as Immunization;
            if (immunisation is null)
            {
                return null;
            }

            string name = immunisation.GetStringExtension(TppConverter.VaccineNameExtension);
            string partType = immunisation.GetStringExtension(TppConverter.VaccinePartTypeExtension);

            // Values from the extensions are used only when both are present; otherwise the name
            // comes from the codings, and VaccineFromCoding may also replace partType through ref.
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(partType))
            {
                name = VaccineFromCoding(immunisation.VaccineType, ref partType);
            }

            string dosage = FhirUtils.AsString(immunisation.DoseQuantity, TppConverter.DosageExtension);
            string batchNumber = immunisation.LotNumber;
            string notes = immunisation.GetStringExtension("http://fhir.mireto.com/notes");

            if(!string.IsNullOrEmpty(name))
            {
                return VaccineElement(name, partType, dosage, batchNumber, notes);
            }

            // Without a resolved name, the vaccine type's display text is written instead of a
            // coded vaccine.
            return VaccineTextElement(immunisation.VaccineType?.DisplayValue(), partType, dosage, batchNumber, notes);
        }


        private static XElement AsPrescription(Resource resource, List<ResourceEntry> entries)
        {
            var prescription = resource as MedicationPrescription;
            if (prescription is null) { return null; }
            // A repeat master returns null here, so ToElement moves on to the later builders, none
            // of which accept a prescription.
            if (prescription.IsRepeatMaster()) { return null; }
            var match = prescription.MatchedMedication(entries);
            // A prescription without a matched coded Medication throws, which aborts the whole
            // conversion.
            if (match?.Code is null)
            {
                throw new ArgumentException(string.Format("Matching Medication not found for prescription {0}", prescription.Id));
            }
            GetDispenseDetail(prescription, out string quantity, out Period validity);
            return MedicationElement(
                match.Code.GetCodeType(MedicationScheme(), match.Id),
                DosageText(prescription),
                quantity,
                validity);
        }

        private static XElement AsDocument(Resource resource, List<ResourceEntry> entries)
        {
            var document = resource as DocumentReference;
            if (document is null)
            {
                return null;
            }

            var binary = document.MatchingBinary(entries);
            if (binary?.Content is null)
            {
                throw new ArgumentException(string.Format("Matching Binary not found for dcoument {0}", document.Id));
            }

            var documentID = document.MasterIdentifier?.Label;
            // The description comes from the document Description, then from the type display, and
            // finally from the literal "API Attachment".
            string defaultDescription = string.IsNullOrEmpty(document.Type?.DisplayValue())
                ? "API Attachment"
                : document.Type.DisplayValue();
            string description = string.IsNullOrEmpty(document.Description)
                ? defaultDescription
                : document.Description;
            return DocumentElement(binary.Content, documentID, description);
        }

        private static string VaccineFromCoding(CodeableConcept codeableConcept, ref string partType)
        {
            // Either code may be null when the concept lacks that scheme; both are passed to the
            // overload that works with raw codes.
            var sctid = codeableConcept.FindPreferredScheme("SNOMED")?.Code;
            var ctv3id = codeableConcept.FindPreferredScheme("READ2")?.Code;
            return VaccineFromCoding(sctid, ctv3id, ref partType);
        }

        /// <summary>
        /// The defaults make validity a zero-length period on DateWritten and leave quantity null.
        /// Dispense details override them where present; for example, Value 28 with Units "tablet"
        /// gives "28 tablet".
        /// </summary>
        private static void GetDispenseDetail(MedicationPrescription prescription, out string quantity, out Period validity)
        {
            quantity = null;
            validity = new Period()
            {
                Start = prescription.DateWritten,
                End = prescription.DateWritten,
            };
            if (prescription.Dispense is null)
            {
                return;
            }

            if (prescription.Dispense.Quantity is not null)
            {
                quantity = prescription.Dispense.Quantity.Value + " " + prescription.Dispense.Quantity.Units;
            }
            if (prescription.Dispense.ValidityPeriod is not null)
            {
                validity = prescription.Dispense.ValidityPeriod;
            }
        }

        /// <summary>
        /// Only the first dosage instruction's text is used; a null prescription or an empty list
        /// gives null.
        /// </summary>
        private static string DosageText(MedicationPrescription prescription)
        {
            if (prescription?.DosageInstruction is null || prescription.DosageInstruction.Count == 0)
            {
                return null;
            }
            return prescription.DosageInstruction[0].Text;
        }

        private static XElement MedicationElement(
            Coding drug,
            string dosage,
            string quantity,
            Period validity)
        {
            // Every medication is written with the fixed MedicationType "NHS medication", followed
            // by the Drug, Dose, Quantity and validity elements in that order.
            var elements = new List<object>()
            {
                new XElement("MedicationType", "NHS medication")
            };
            var drugElement = new XElement("Drug");
            drugElement.SetAttributeValue("Scheme", MedicationWriteBackScheme(drug.System));
            drugElement.SetAttributeValue("ProductID", drug.Code);
            drugElement.SetAttributeValue("Name", drug.Display);
            elements.Add(drugElement);
            elements.AddItem(NewElement("Dose", dosage));
            elements.AddItem(NewElement("Quantity", quantity));
            elements.AddRange(ValidityPeriodElements(validity?.Start, validity?.End));

            return new XElement("Medication", elements.ToArray());
        }

        #region Clinical code

        /// <summary>
        /// The preferred-scheme coding is used when found; otherwise a narrative element carries
        /// the concept's display text and the quantity as a string.
        /// </summary>
        private static XElement ClinicalCodeElement(
            CodeableConcept codeableConcept,
            string freeText,
            string episodicity = null,
            Quantity quantity = null)
        {
            var code = codeableConcept.FindPreferredScheme(TppConverter.PreferredCoding);
            if (code is not null)
            {
                return ClinicalCodeElement(code, freeText, episodicity, quantity);
            }

            return NarrativeElement(codeableConcept.DisplayValue(), freeText, episodicity, FhirUtils.AsString(quantity, null));
        }

        private static XElement ClinicalCodeElement(
            CodeableConcept codeableConcept,
            string freeText,
            string id,
            string episodicity = null,
            Quantity quantity = null)
        {
            return ClinicalCodeElement(
                codeableConcept.GetCodeType(TppConverter.PreferredCoding, id),
                freeText,
                episodicity,
                quantity);
        }

        private static XElement ClinicalCodeElement(
                Coding coding,
                string freeText,
                string episodicity = null,
                Quantity quantity = null)
        {
            // This must run before the attributes are set, because it can rewrite the coding's
            // system, code and display in place, and that change also reaches the caller's Coding
            // object.
            CheckCodingForSubstitute(coding);

            var elements = new List<object>();
            var codeElement = new XElement("Code");
            codeElement.SetAttributeValue("Scheme", WriteBackScheme(coding.System));
            codeElement.SetAttributeValue("Code", coding.Code);
            codeElement.SetAttributeValue("Term", coding.Display);
            elements.Add(codeElement);
            elements.AddItem(NewElement("FreeText", freeText));
            elements.AddItem(NewElement("Episodicity", episodicity));
            elements.AddRange(ToElements(quantity));

            return new XElement("ClinicalCode", elements.ToArray());
        }

        private static void CheckCodingForSubstitute(Coding coding)
        {
            if(coding is null) { return; }
            // Only codings whose write-back scheme is SNOMED are looked up in the SNOMED-to-CTV3
            // map.
            if(CodeScheme.WriteBackScheme(coding.System) != "SNOMED") { return; }

            var mappableCoding = CodeInfo.Create("http://snomed.info/sct", coding.Code, coding.Display);
            var mappedCoding = Map.TryGetMappedCoding(ConceptMapSnomedCtv3, mappableCoding);
            // Comparing by == treats a returned input as unmapped. A substitute's scheme must
            // parse as an absolute URI, or the Uri constructor throws.
            if (mappedCoding == mappableCoding) { return; }
            coding.System = new Uri(mappedCoding.Scheme, UriKind.Absolute);
            coding.Code = mappedCoding.Code;
            coding.Display = mappedCoding.Display;
        }

        private static IEnumerable<XElement> ToElements(Quantity quantity)
        {
            var elements = new List<XElement>();
            // A null quantity yields an empty list, so AddRange in the caller adds nothing.
            if(quantity is null)
            {
                return elements;
            }

            elements.AddItem(NewElement("Value", quantity.Value));
            // Units are converted to TPP's unit vocabulary before writing.
            elements.AddItem(NewElement("Units", TppUtils.ToTppUnits(quantity.Units)));
            return elements;
        }
        #endregion
    }
}
