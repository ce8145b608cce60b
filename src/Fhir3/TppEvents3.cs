/*
 * Converts FHIR STU3 resources into TPP event XML by collecting child elements through the base
 * class's `AddEntry` and serializing them with `ToXml` under a date. One entry point takes a
 * single `Condition`, allows it to be uncoded and dates it by `AssertedDate`. The other takes a
 * list, finds the encounter through `CheckEntriesAndGetEncounter` and dates the output by that
 * encounter's period. Each listed resource goes either to blood-pressure splitting or to
 * `ToElement`. `ToElement` tries condition, observation, allergy, prescription, immunization and
 * document in that order. Coded elements may first have a SNOMED code swapped through a concept
 * map.
 */
using System.Collections.Generic;
using System.Linq;
using Common;
using ClinicalCodeMapping;
using Fhir3;
using Hl7.Fhir.Model;
using System.Xml.Linq;
using Condition = Hl7.Fhir.Model.Condition;

namespace TppAdapter.Fhir3
{
    public class TppEvents3 : TppEvents
    {
        public static string Create(Condition condition)
        {
            var tppEvents = new TppEvents3();
            tppEvents.AddCondition(condition);
            // Only this path passes `allowUncoded = true`, so a condition without a
            // preferred-scheme code still produces an entry, as a comment note.
            return tppEvents.ToXml(condition.AssertedDate);
        }

        public static string Create(IEnumerable<DomainResource> entries)
        {
            var tppEvents = new TppEvents3();
            var eventsList = entries.ToList();
            // The encounter is taken before conversion, and its `Period` supplies the XML date
            // below, formatted as yyyy-MM-ddTHH:mm:ss.
            var encounter = FhirUtils3.CheckEntriesAndGetEncounter(eventsList, true);
            tppEvents.FromFhir(eventsList);
            return tppEvents.ToXml(encounter.Period.ToDateOrDateTimeString("yyyy-MM-ddTHH:mm:ss"));
        }

        private void FromFhir(IEnumerable<DomainResource> fhirEntries)
        {
            foreach (var entry in fhirEntries)
            {
                // The blood pressure test runs first, so such an observation is split into its
                // components instead of being handled as one observation.
                if(BloodPressureLink3.IsBloodPressure(entry))
                {
                    AddBloodPressure(entry);
                }
                else
                {
                    AddElement(entry);
                }
            }
        }

        private void AddElement(DomainResource resource)
        {
            AddEntry(ToElement(resource));
        }

        private static XElement ToElement(DomainResource resource)
        {
            // The first non-null result wins. A resource matching no converter falls through to
            // `AsDocument`, which returns null for anything that is not a valid
            // `DocumentReference`.
            var asCondition = AsCondition(resource);
            if (asCondition != null)
            {
                return asCondition;
            }

            var asObservation = AsObservation(resource);
            if (asObservation != null)
            {
                return asObservation;
            }

            var asAllergy = AsAllergy(resource);
            if (asAllergy != null)
            {
                return asAllergy;
            }

            var asPrescription = AsPrescription(resource);
            if (asPrescription != null)
            {
                return asPrescription;
            }

            var asImmunization = AsImmunization(resource);
            if (asImmunization != null)
            {
                return asImmunization;
            }

            return AsDocument(resource);
        }

        private void AddCondition(Resource condition)
        {
            AddEntry(AsCondition(condition, true));
        }

        private void AddBloodPressure(DomainResource resource)
        {
            // Resources that are not Observations are ignored here without any entry.
            if (!(resource is Observation observation))
            {
                return;
            }
            // Each component becomes its own ClinicalCode entry and shares the observation's
            // comment and episodicity extension. An observation with two components gives two
            // entries.
            foreach (var component in observation.Component)
            {
                // A component value that is not a `Quantity` gives null, so that entry has no
                // Value or Units.
                var quantity = CheckValue(component.Value);
                AddEntry(ClinicalCodeElement(
                    component.Code, observation.Comment, FhirUtils3.GetStrExtension(resource, TppConverter.EpisodicityExtension), quantity
                ));
            }
        }

        private static Quantity CheckValue(Element value)
        {
            if (!(value is Quantity quantity))
            {
                return null;
            }
            // Spaces are removed from the unit in place, so "mm Hg" becomes "mmHg" on the
            // resource's own `Quantity` object.
            quantity.Unit = quantity.Unit.Replace(" ", string.Empty);
            return quantity;
        }

        private static XElement AsCondition(Resource resource, bool allowUncoded = false)
        {
            if (!(resource is Condition condition))
            {
                return null;
            }
            // When uncoded input is allowed, a missing preferred-scheme coding falls back to a
            // comment-note coding. Otherwise `GetCodeForScheme` is given the resource id.
            var coding = allowUncoded
                ? (FhirUtils3.FindPreferredScheme(condition.Code, TppConverter.PreferredCoding) ?? CommentNote())
                : condition.Code.GetCodeForScheme(TppConverter.PreferredCoding, resource.Id);
            return ClinicalCodeElement(coding, condition.Note.AsText());
        }

        private static Coding CommentNote()
        {
            return new Coding(TppConverter.PreferredCoding, TppConverter.CommentNoteCode(), "Comment note");
        }

        private static XElement AsObservation(DomainResource resource)
        {
            if (!(resource is Observation observation))
            {
                return null;
            }
            // A value that is not a `Quantity`, such as a string, is dropped, and the element
            // carries only code, comment and episodicity.
            var quantity = observation.Value as Quantity;
            return ClinicalCodeElement(
                observation.Code, observation.Comment, FhirUtils3.GetStrExtension(resource, TppConverter.EpisodicityExtension), quantity
            );
        }

        private static XElement AsAllergy(DomainResource resource)
        {
            if (!(resource is AllergyIntolerance allergyIntolerance))
            {
                return null;
            }
            // Drug allergies reach `AsDrugAllergy`, which throws `NotImplementedException`. That
            // stops the whole `Create` call instead of skipping the one entry.
            return allergyIntolerance.IsDrugAllergy() ? AsDrugAllergy(allergyIntolerance) : AsNonDrugAllergy(allergyIntolerance);
        }

        private static XElement AsImmunization(Resource resource)
        {
            if (!(resource is Immunization immunization))
            {
                return null;
            }
            var vaccinationName = immunization.GetStringExtension(TppConverter.VaccineNameExtension);
            var partType = immunization.GetStringExtension(TppConverter.VaccinePartTypeExtension);
            // The extensions are used only when both are present. Otherwise the name is derived
            // from the vaccine coding, and `partType` is passed by ref so that lookup can set it.
            if(string.IsNullOrEmpty(vaccinationName) || string.IsNullOrEmpty(partType))
            {
                vaccinationName = VaccineFromCoding(immunization.VaccineCode, ref partType);
            }
            var quantity = immunization.DoseQuantity.AsString();
            var batch = immunization.LotNumber;
            var freeText = immunization.Note.AsText();
            // With no derivable vaccine name, a text-only element is written from the vaccine
            // code's display value.
            return string.IsNullOrEmpty(vaccinationName)
                ? VaccineTextElement(immunization.VaccineCode?.DisplayValue(), partType, quantity, batch, freeText)
                : VaccineElement(vaccinationName, partType, quantity, batch, freeText);
        }

        private static XElement AsDrugAllergy(AllergyIntolerance allergyIntolerance)
        {
            throw new System.NotImplementedException("Posting drug allergy to TPP is not currently supported");
        }

        private static XElement AsNonDrugAllergy(AllergyIntolerance allergyIntolerance)
        {
            // The four-string call picks the overload that takes an id, so the id goes to
            // `GetCodeForScheme` and the extension becomes episodicity. An empty `Allergy` child
            // then marks the entry.
            var element = ClinicalCodeElement(
                allergyIntolerance.Code, allergyIntolerance.Note.AsText(),
                allergyIntolerance.Id, FhirUtils3.GetStrExtension(allergyIntolerance, TppConverter.EpisodicityExtension)
            );
            element.Add(new XElement("Allergy"));
            return element;
        }


        private static XElement AsPrescription(Resource resource)
        {
            if (!(resource is MedicationRequest prescription))
            {
                return null;
            }
            // Requests with Plan intent return null and so produce no medication entry.
            if (prescription.Intent == MedicationRequest.MedicationRequestIntent.Plan)
            {
                return null;
            }
            GetDispenseDetail(prescription, out var quantity, out var validity);
            return MedicationElement(
                (prescription.Medication as CodeableConcept ?? prescription.ContainedMedication()).GetCodeForScheme(TppEvents.MedicationScheme(), prescription.Id),
                DosageText(prescription), quantity, validity
            );
        }

        private static XElement AsDocument(DomainResource resource)
        {
            if (!(resource is DocumentReference document) || document.Invalid())
            {
                return null;
            }
            var conversationId = document.MasterIdentifier?.Value;
            // An empty type display defaults to "API Attachment", and an empty description then
            // falls back to that type.
            var type = string.IsNullOrEmpty(document.Type?.DisplayValue()) ? "API Attachment" : document.Type.DisplayValue();
            var description = string.IsNullOrEmpty(document.Description) ? type : document.Description;
            // Only the first content item's attachment data is written.
            return DocumentElement(document.Content[0].Attachment.Data, conversationId, description);
        }

        private static string VaccineFromCoding(CodeableConcept codeableConcept, ref string partType)
        {
            // Both lookups may yield null; the shared `TppEvents.VaccineFromCoding` receives
            // whichever codes exist.
            var snomedCode = FhirUtils3.FindPreferredScheme(codeableConcept, "SNOMED")?.Code;
            var readCode = FhirUtils3.FindPreferredScheme(codeableConcept, "READ2")?.Code;
            return TppEvents.VaccineFromCoding(snomedCode, readCode, ref partType);
        }

        private static void GetDispenseDetail(MedicationRequest prescription, out string quantity, out Period validity)
        {
            quantity = null;
            // By default there is no quantity, and validity runs from `AuthoredOn` to
            // `AuthoredOn`. Each dispense field below overrides its default independently.
            validity = new Period {Start = prescription.AuthoredOn, End = prescription.AuthoredOn};
            if(prescription.DispenseRequest == null)
            {
                return;
            }
            if (prescription.DispenseRequest.Quantity != null)
            {
                // Value 28 with unit "tablet" gives "28 tablet".
                quantity = $"{prescription.DispenseRequest.Quantity.Value} {prescription.DispenseRequest.Quantity.Unit}";
            }
            if (prescription.DispenseRequest.ValidityPeriod != null)
            {
                validity = prescription.DispenseRequest.ValidityPeriod;
            }
        }

        private static string DosageText(MedicationRequest prescription)
        {
            // Only the first dosage instruction's text is used; a null or empty list gives null.
            return prescription.DosageInstruction.IsNullOrEmpty()
                ? null
                : prescription.DosageInstruction[0].Text;
        }

        private static XElement MedicationElement(Coding drug, string dosage, string quantity, Period validity)
        {
            // Children are written in a fixed order: MedicationType, Drug, Dose, Quantity, then
            // the validity elements.
            var kids = new List<object>
            {
                new XElement("MedicationType", "NHS medication"),
            };
            var drugElement = new XElement("Drug");
            // The drug's FHIR system is translated to the medication write-back scheme name before
            // it is written as an attribute.
            drugElement.SetAttributeValue("Scheme", MedicationWriteBackScheme(drug.System));
            drugElement.SetAttributeValue("ProductID", drug.Code);
            drugElement.SetAttributeValue("Name", drug.Display);
            kids.Add(drugElement);
            kids.AddItem(NewElement("Dose", dosage));
            kids.AddItem(NewElement("Quantity", quantity));
            kids.AddRange(ValidityPeriodElements(validity?.Start, validity?.End));
            return new XElement("Medication", kids.ToArray());
        }

        private static XElement ClinicalCodeElement(CodeableConcept codeableConcept, string freeText, string episodicity = null, Quantity quantity = null)
        {
            // When no preferred-scheme coding exists, a narrative element is written from the
            // concept's display value, with the quantity as text.
            var coding = FhirUtils3.FindPreferredScheme(codeableConcept, TppConverter.PreferredCoding);
            return coding == null
                ? NarrativeElement(codeableConcept.DisplayValue(), freeText, episodicity, quantity.AsString())
                : ClinicalCodeElement(coding, freeText, episodicity, quantity);
        }

        /// <summary>
        /// Differs from the overload above by resolving the coding through `GetCodeForScheme` with
        /// an id. It is chosen when the fourth argument is a string instead of a `Quantity`.
        /// </summary>
        private static XElement ClinicalCodeElement(CodeableConcept codeableConcept, string freeText, string id, string episodicity = null, Quantity quantity = null)
        {
            return ClinicalCodeElement(
                codeableConcept.GetCodeForScheme(TppConverter.PreferredCoding, id),
                freeText, episodicity, quantity
            );
        }

        private static XElement ClinicalCodeElement(Coding coding, string freeText, string episodicity = null, Quantity quantity = null)
        {
            // Substitution runs first and may rewrite the coding, so the attributes below use the
            // mapped values.
            CheckCodingForSubstitute(coding);
            var kids = new List<object>();
            var code = new XElement("Code");
            code.SetAttributeValue("Scheme", WriteBackScheme(coding.System));
            code.SetAttributeValue("Code", coding.Code);
            code.SetAttributeValue("Term", coding.Display);
            kids.Add(code);
            kids.AddItem(NewElement("FreeText", freeText));
            kids.AddItem(NewElement("Episodicity", episodicity));
            kids.AddRange(ToElements(quantity));
            return new XElement("ClinicalCode", kids.ToArray());
        }

        private static void CheckCodingForSubstitute(Coding coding)
        {
            if (coding == null)
            {
                return;
            }
            // Only codings whose system writes back as SNOMED are looked up in the map.
            if(Common.CodeScheme.WriteBackScheme(coding.System) != "SNOMED")
            {
                return;
            }
            var fromCode = CodeInfo.Create("http://snomed.info/sct", coding.Code, coding.Display);
            var codeInfo = Map.TryGetMappedCoding(ConceptMapSnomedCtv3, fromCode);
            // When the map returns the very object it was given, there is no mapping and the
            // coding stays as it was.
            if (codeInfo == fromCode)
            {
                return;
            }
            // The mapped system, code and display overwrite the fields of the `Coding` object that
            // was passed in.
            coding.System = codeInfo.Scheme;
            coding.Code = codeInfo.Code;
            coding.Display = codeInfo.Display;
        }

        private static IEnumerable<XElement> ToElements(Quantity quantity)
        {
            var kids = new List<XElement>();
            // A null quantity gives an empty sequence, so no Value or Units elements are added.
            if (quantity == null)
            {
                return kids;
            }
            kids.AddItem(NewElement("Value", quantity.Value));
            // The unit is converted to its TPP form before it is written.
            kids.AddItem(NewElement("Units", quantity.Unit.ToTppUnits()));
            return kids;
        }
    }
}
