/*
 * Turns a patient's XML event elements into FHIR STU3 resources: encounters, conditions,
 * allergies, observations, immunisations and medication requests. Each base-class hook
 * (AddEncounter, AddClinicalCode and the rest) builds one resource from an EventItem and passes it
 * to AddEntry; AddToBundle later copies the collected Entries into a Bundle. Start must run before
 * any Add method, because it creates the patient reference and the blood-pressure linker that
 * those methods read. Blood-pressure readings do not go straight to AddEntry; they pass through
 * the linker, and Finish adds the readings it left unpaired.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Common;
using Fhir3;
using Hl7.Fhir.Model;

namespace TppAdapter.Fhir3
{
    public class FhirEntries3 : FhirEntries<DomainResource>
    {
        /// <summary>
        /// Collects blood-pressure resources so that related readings can be linked together. It is
        /// created in Start and its unpaired items are added in Finish.
        /// </summary>
        private BloodPressureLinkByGroup3 _bloodPressures;
        /// <summary>
        /// Subject or patient reference shared by every resource built here. It is set in Start, so
        /// a resource built before Start would carry a null subject.
        /// </summary>
        private ResourceReference _patientReference;
        /// <summary>
        /// Name of the XML element that holds free text. It is also used as the label on the
        /// annotation built from that text.
        /// </summary>
        private const string FreeText = "FreeText";

        public FhirEntries3(IEnumerable<XElement> events, string patientId, HashSet<string> practitioners)
            : base(events, patientId, practitioners)
        {
        }

        /// <summary>
        /// A null bundle is ignored without error. Otherwise entries are added in Entries order,
        /// each with null as the second argument.
        /// </summary>
        public void AddToBundle(Bundle bundle)
        {
            if (bundle == null)
            {
                return;
            }

            foreach (var entry in Entries)
            {
                bundle.AddResourceEntry(entry, null);
            }
        }

        /// <summary>
        /// Resets the per-patient state: a fresh linker, so readings from an earlier patient are
        /// not mixed in, and a Patient reference built from patientId.
        /// </summary>
        protected override void Start(string patientId)
        {
            _bloodPressures = new BloodPressureLinkByGroup3();
            _patientReference = FhirUtils3.ResourceReference(FhirResourceReference.Patient, patientId);
        }

        /// <summary>
        /// Adds the readings that the linker reports as orphans, so they are still output even
        /// though TryToLinkWith never returned them. It has to run after every clinical code has
        /// been added.
        /// </summary>
        protected override void Finish()
        {
            foreach (var item in _bloodPressures.GetOrphans())
            {
                AddEntry(item);
            }
        }

        protected override void AddEncounter(EventItem eventItem)
        {
            AddEntry(ToEncounter(eventItem));
        }

        protected override void AddClinicalCode(EventItem eventItem)
        {
            // Determine whether this is an observation, condition or allergy. The criteria are:
            // observation: doesn't have a ProblemUID or an Allergy element
            // condition: has a ProblemUID
            // allergy: has an Allergy element
            var hasProblemUid = !string.IsNullOrEmpty(eventItem.Element.Content("ProblemUID"));
            // The Allergy element is checked before ProblemUID, so an event that has both becomes
            // an AllergyIntolerance rather than a Condition.
            var resource = eventItem.Element.ElementExists("Allergy")
                ? ToAllergy(eventItem)
                : hasProblemUid
                    ? ToCondition(eventItem)
                    : ToObservation(eventItem);
            // Blood-pressure readings go through the linker instead of being added directly, so
            // they can be grouped by encounter.
            if (!BloodPressureLink3.IsBloodPressure(resource))
            {
                AddEntry(resource);
            }
            else
            {
                AddBloodPressure(resource, eventItem.EncounterId);
            }
        }

        protected override void AddVaccination(EventItem eventItem)
        {
            AddEntry(ToImmunization(eventItem));
        }

        protected override void AddFreeText(EventItem eventItem)
        {
            AddEntry(ToFreeTextObservation(eventItem));
        }

        protected override void AddMedicationMaster(EventItem eventItem)
        {
            AddEntry(ToMedicationMasterRecord(eventItem));
        }

        protected override void AddPrescriptionIssue(EventItem eventItem)
        {
            AddEntry(ToMedicationRequest(eventItem, false));
        }

        protected override void AddDrugSensitivity(EventItem eventItem)
        {
            AddEntry(ToDrugSensitivity(eventItem));
        }

        /// <summary>
        /// Only the end of the Period is set, from the encounter date and time, and the status is
        /// fixed at Finished. Participant and Location stay null when there is no clinician or
        /// location.
        /// </summary>
        private Encounter ToEncounter(EventItem eventItem)
        {
            var encounter = new Encounter
            {
                Id = eventItem.EncounterId,
                Status = Encounter.EncounterStatus.Finished,
                Subject = _patientReference,
                Period = new Period { End = eventItem.EncounterDateTimeAsString },
                Participant = ClinicianAsParticipant(eventItem),
                Location = CreateLocationList(eventItem)
            };

            return encounter;
        }

        /// <summary>
        /// Clinical status depends only on whether ProblemEndDate has text. Context links the
        /// condition to its encounter by encounter id.
        /// </summary>
        private DomainResource ToCondition(EventItem eventItem)
        {
            var condition = new Condition
            {
                Meta = FhirUtils3.MetaProfile("https://fhir.nhs.uk/STU3/StructureDefinition/CareConnect-GPC-Condition-1"),
                Id = eventItem.EventId,
                ClinicalStatus = ConditionClinicalStatus(eventItem.Element),
                Code = ClinicalCoding(eventItem.Element),
                Subject = _patientReference,
                Context = FhirUtils3.ResourceReference(FhirResourceReference.Encounter, eventItem.EncounterId),
                AssertedDate = eventItem.EncounterDateAsString,
                Asserter = ClinicianAsResourceReference(eventItem),
                Note = FhirUtils3.AsAnnotationList(ToFreeText(eventItem.Element, FreeText), FreeText),
                Severity = SeverityCoding(eventItem.Element)
            };

            return condition;
        }

        /// <summary>
        /// Allergy recorded as a clinical code: the substance goes in Code, and AddAllergyType gets
        /// false. ToDrugSensitivity below puts ingredients in Reaction instead and passes true.
        /// </summary>
        private DomainResource ToAllergy(EventItem eventItem)
        {
            var allergy = BasicAllergyIntolerance(eventItem);
            allergy.Code = ClinicalCoding(eventItem.Element);
            allergy.AddAllergyType(false);
            return allergy;
        }

        private AllergyIntolerance ToDrugSensitivity(EventItem eventItem)
        {
            var allergy = BasicAllergyIntolerance(eventItem);
            allergy.Reaction = ReactionComponent(eventItem.Element);
            allergy.AddAllergyType(true);
            return allergy;
        }

        /// <summary>
        /// Builds the fields shared by both allergy paths. The same clinician reference is used for
        /// both Asserter and Recorder, verification is fixed at Confirmed and the type at Allergy.
        /// </summary>
        private AllergyIntolerance BasicAllergyIntolerance(EventItem eventItem)
        {
            var reference = ClinicianAsResourceReference(eventItem);

            var allergy = new AllergyIntolerance
            {
                Id = eventItem.EventId,
                ClinicalStatus = AllergyClinicalStatus(eventItem.Element),
                VerificationStatus = AllergyIntolerance.AllergyIntoleranceVerificationStatus.Confirmed,
                Type = AllergyIntolerance.AllergyIntoleranceType.Allergy,
                Criticality = Criticality(eventItem.Element),
                Patient = _patientReference,
                AssertedDate = eventItem.EncounterDateAsString,
                Asserter = reference,
                Recorder = reference,
                Note = FhirUtils3.AsAnnotationList(ToFreeText(eventItem.Element, FreeText), FreeText)
            };

            allergy.AddAssociatedEncounter(eventItem.EncounterId);
            return allergy;
        }

        /// <summary>
        /// Adds what a coded observation has on top of the base fields: the code, free-text
        /// comment, numeric value and an episodicity extension read from the Episodicity element.
        /// </summary>
        private DomainResource ToObservation(EventItem eventItem)
        {
            var observation = BasicObservation(eventItem);
            observation.Code = ClinicalCoding(eventItem.Element);
            observation.Comment = ToFreeText(eventItem.Element, FreeText);
            observation.Value = ToQuantity(eventItem.Element);
            observation.TryAddExtension(TppConverter.EpisodicityExtension, eventItem.Element.Content("Episodicity"));
            return observation;
        }

        /// <summary>
        /// Each Line element becomes one line of Comment and is also stored as its own annotation
        /// extension. For example, lines "a" and "b" give the comment "a" + newline + "b" plus two
        /// annotations.
        /// </summary>
        private Observation ToFreeTextObservation(EventItem eventItem)
        {
            var observation = BasicObservation(eventItem);
            observation.Code = FhirUtils3.CreateCodeableConcept("Free text observation");

            var lines = GetNarrativeLines(eventItem.Element);
            observation.Comment = string.Join(Environment.NewLine, lines);
            AddComments(observation, lines);
            return observation;
        }

        /// <summary>
        /// Base fields shared by coded and free-text observations. Issued comes from EncounterDate
        /// through a nullable conversion, and Performer is null when there is no clinician
        /// reference.
        /// </summary>
        private Observation BasicObservation(EventItem eventItem)
        {
            var observation = new Observation
            {
                Meta = FhirUtils3.MetaProfile("https://fhir.nhs.uk/STU3/StructureDefinition/CareConnect-GPC-Observation-1"),
                Id = eventItem.EventId,
                Status = ObservationStatus.Final,
                Subject = _patientReference,
                Context = FhirUtils3.ResourceReference(FhirResourceReference.Encounter, eventItem.EncounterId),
                Issued = DateUtils.ToNullableDateTimeOffset(eventItem.EncounterDate),
                Performer = ClinicianAsResourceReferenceList(eventItem)
            };

            return observation;
        }

        /// <summary>
        /// Name and PartType are read once and used twice: for the code lookup and for the
        /// extensions added below.
        /// </summary>
        private Immunization ToImmunization(EventItem eventItem)
        {
            var vaccineName = eventItem.Element.Content("Name");
            var vaccinePartType = eventItem.Element.Content("PartType");

            var immunisation = new Immunization
            {
                Meta = FhirUtils3.MetaProfile("https://fhir.nhs.uk/STU3/StructureDefinition/CareConnect-GPC-Immunization-1"),
                Id = eventItem.EventId,
                Status = Immunization.ImmunizationStatusCodes.Completed,
                NotGiven = false,
                VaccineCode = CodesFromVaccineMap(vaccineName, vaccinePartType),
                Patient = _patientReference,
                Encounter = FhirUtils3.ResourceReference(FhirResourceReference.Encounter, eventItem.EncounterId),
                Date = eventItem.EncounterDateAsString,
                PrimarySource = true,
                LotNumber = ToFreeText(eventItem.Element, "BatchNumber"),
                DoseQuantity = ToQuantity(eventItem.Element, "Dosage"),
                Practitioner = ImmunizationParticipantList(eventItem),
                Note = FhirUtils3.AsAnnotationList(ToFreeText(eventItem.Element, "Notes"), "Notes")
            };

            immunisation.TryAddExtension(TppConverter.VaccineContentsExtension, eventItem.Element.Content("Contents"));
            immunisation.TryAddExtension(TppConverter.VaccineNameExtension, vaccineName);
            immunisation.TryAddExtension(TppConverter.VaccinePartTypeExtension, vaccinePartType);

            return immunisation;
        }

        /// <summary>
        /// Picks the richest coding it can. If name or part is empty, or the map has no entry, the
        /// result is the vaccine name as plain text. If the entry is uncoded, its Ctv3Term text is
        /// used. Otherwise the result has a SNOMED coding plus a READ2 coding.
        /// </summary>
        private static CodeableConcept CodesFromVaccineMap(string vaccine, string part)
        {
            if (string.IsNullOrEmpty(vaccine) || string.IsNullOrEmpty(part))
            {
                return FhirUtils3.CreateCodeableConcept(vaccine);
            }

            var vaccineMap = VaccineMap.FindVaccine(vaccine, part);
            if (vaccineMap == null)
            {
                return FhirUtils3.CreateCodeableConcept(vaccine);
            }

            if (!vaccineMap.IsCoded)
            {
                return FhirUtils3.CreateCodeableConcept(vaccineMap.Ctv3Term);
            }

            var codes = FhirUtils3.CreateCodeableConcept("SNOMED", vaccineMap.SnomedCode, vaccineMap.SnomedTerm);
            codes.AddCoding("READ2", vaccineMap.ReadCode, vaccineMap.ReadTerm);
            return codes;
        }

        /// <summary>
        /// Tags the reading with its encounter id as an observation-group extension, then adds
        /// whatever the linker returns rather than the reading itself.
        /// </summary>
        private void AddBloodPressure(DomainResource resource, string encounterId)
        {
            if (resource == null)
            {
                return;
            }

            resource.TryAddExtension("http://fhir.mireto.com/observationGroup", encounterId);
            AddEntry(_bloodPressures.TryToLinkWith(resource));
        }

        /// <summary>
        /// Builds the request in repeat-master form (intent Plan) and then adds repeat details. It
        /// returns null when the drug yields no Medication. DispenseRequest is never null here,
        /// because DispenseInfo builds a new component for every request.
        /// </summary>
        private MedicationRequest ToMedicationMasterRecord(EventItem eventItem)
        {
            MedicationRequest medicationRequest = ToMedicationRequest(eventItem, true);
            if (medicationRequest == null)
            {
                return null;
            }

            // NumberOfRepeatsAllowed has to be set before AddRepeatInformationExtension, which
            // reads it back from the request.
            medicationRequest.DispenseRequest.NumberOfRepeatsAllowed = eventItem.Element.ContentAsInteger("MaxIssues");
            medicationRequest.DispenseRequest.ExpectedSupplyDuration = DurationDays(eventItem.Element, "IssueDurationDays");
            AddRepeatInformationExtension(medicationRequest, eventItem);
            AddLastIssue(medicationRequest, eventItem);
            return medicationRequest;
        }

        /// <summary>
        /// Prefers ReviewDate and falls back to EndDate when ReviewDate gives DateTime.MinValue.
        /// This is the reverse of the order used by ToPrescriptionStatus and DispenseInfo.
        /// </summary>
        private static void AddRepeatInformationExtension(MedicationRequest medicationRequest, EventItem eventItem)
        {
            var endDate = eventItem.EventDate("ReviewDate");

            if (endDate == DateTime.MinValue)
            {
                endDate = eventItem.EventDate("EndDate");
            }

            medicationRequest.AddCareConnectRepeatInfoExtension(
                medicationRequest?.DispenseRequest?.NumberOfRepeatsAllowed,
                eventItem.Element.ContentAsInteger("NumberOfIssues"),
                endDate);
        }

        /// <summary>
        /// Shared builder for issues and repeat masters. Intent is Plan for a master, InstanceOrder
        /// when a RepeatIssue element exists, and Order otherwise. It returns null when no
        /// Medication can be made from the Drug element.
        /// </summary>
        private MedicationRequest ToMedicationRequest(EventItem eventItem, bool isRepeatMaster)
        {
            var medication = DrugToMedication(eventItem.Element);

            if (medication == null)
            {
                return null;
            }

            var isRepeatIssue = eventItem.Element.ElementExists("RepeatIssue");
            var prescriber = ClinicianAsResourceReference(eventItem);
            // StartDate is used when it has a value, otherwise the encounter date. The same string
            // sets both AuthoredOn and the start of the dispense validity period.
            var eventDate = eventItem.EventDateAsString("StartDate") ?? eventItem.EncounterDateAsString;

            MedicationRequest medicationRequest = new MedicationRequest
            {
                Id = eventItem.EventId,
                Status = ToPrescriptionStatus(eventItem.Element, isRepeatMaster, isRepeatIssue),
                Intent = isRepeatMaster ? MedicationRequest.MedicationRequestIntent.Plan : isRepeatIssue ? MedicationRequest.MedicationRequestIntent.InstanceOrder : MedicationRequest.MedicationRequestIntent.Order,
                Medication = medication.AsContainedReference(),
                Subject = _patientReference,
                Context = FhirUtils3.ResourceReference(FhirResourceReference.Encounter, eventItem.EncounterId),
                AuthoredOn = eventDate,
                Requester = prescriber.AsRequesterComponent(),
                Recorder = prescriber,
                DosageInstruction = DosageInstruction(eventItem.Element.Content("Dose")),
                DispenseRequest = DispenseInfo(eventItem, eventDate),
                Note = BuildNotes(eventItem.Element)
            };

            // The medication is referenced from the initializer through AsContainedReference and
            // added to Contained only here, so the reference and the contained resource stay
            // paired.
            medicationRequest.Contained.Add(medication);
            medicationRequest.AddPrescriptionTypeExtension();
            return medicationRequest;
        }

        /// <summary>
        /// Wraps the clinician reference as an encounter participant. When there is no reference
        /// the list is null, so the field stays unset rather than holding an empty entry.
        /// </summary>
        private static List<Encounter.ParticipantComponent> ClinicianAsParticipant(EventItem eventItem)
        {
            var resource = ClinicianAsResourceReference(eventItem);

            return resource == null
                ? null
                : new List<Encounter.ParticipantComponent>
                {
                    new Encounter.ParticipantComponent { Individual = resource }
                };
        }

        /// <summary>
        /// Clinician is a key/value pair. An empty key gives a reference that carries only the
        /// display value; otherwise the key becomes a Practitioner id and the value its display.
        /// </summary>
        private static ResourceReference ClinicianAsResourceReference(EventItem eventItem)
        {
            return string.IsNullOrEmpty(eventItem.Clinician.Key)
                ? FhirUtils3.SimpleResourceReference(eventItem.Clinician.Value)
                : FhirUtils3.ResourceReference(FhirResourceReference.Practitioner, eventItem.Clinician.Key, eventItem.Clinician.Value);
        }

        /// <summary>
        /// Same null-or-single-item wrapping as ClinicianAsParticipant, used for the observation
        /// performer list.
        /// </summary>
        private static List<ResourceReference> ClinicianAsResourceReferenceList(EventItem eventItem)
        {
            var resource = ClinicianAsResourceReference(eventItem);

            return resource == null
                ? null
                : new List<ResourceReference>
                {
                    resource
                };
        }

        /// <summary>
        /// Same wrapping for the immunisation practitioner list, with the clinician as the Actor.
        /// </summary>
        private static List<Immunization.PractitionerComponent> ImmunizationParticipantList(EventItem eventItem)
        {
            var resource = ClinicianAsResourceReference(eventItem);

            return resource == null
                ? null
                : new List<Immunization.PractitionerComponent>
                {
                    new Immunization.PractitionerComponent { Actor = resource }
                };
        }

        /// <summary>
        /// An empty location gives a null list, so the encounter has no Location. Otherwise the
        /// location text becomes a single simple reference.
        /// </summary>
        private static List<Encounter.LocationComponent> CreateLocationList(EventItem eventItem)
        {
            return string.IsNullOrEmpty(eventItem.Location)
                ? null
                : new List<Encounter.LocationComponent>
                {
                    new Encounter.LocationComponent { Location = FhirUtils3.SimpleResourceReference(eventItem.Location) }
                };
        }

        /// <summary>
        /// Reads a child Code element with Scheme, Code and Term. When there is no Code element, or
        /// no element at all, the result is null.
        /// </summary>
        private static CodeableConcept ClinicalCoding(XContainer element)
        {
            var codeElement = element?.Element("Code");
            return codeElement != null
                ? FhirUtils3.CreateCodeableConcept(codeElement.Content("Scheme"), codeElement.Content("Code"), codeElement.Content("Term"))
                : null;
        }

        private static Medication DrugToMedication(XContainer element)
        {
            return DrugCoding(element).ToMedication("1");
        }

        /// <summary>
        /// Drug codes in the Dmd scheme are relabelled as SNOMED. ProductID supplies the code and
        /// Name the display.
        /// </summary>
        private static CodeableConcept DrugCoding(XContainer element)
        {
            var drugElement = element.Element("Drug");
            var scheme = drugElement.Content("Scheme");
            if (scheme == "Dmd")
            {
                scheme = "SNOMED";
            }

            return FhirUtils3.CreateCodeableConcept(scheme, drugElement.Content("ProductID"), drugElement.Content("Name"));
        }

        /// <summary>
        /// An empty severity key means no severity is set. Otherwise the key is a SNOMED code and
        /// the value its display.
        /// </summary>
        private static CodeableConcept SeverityCoding(XElement element)
        {
            var severity = GetSeverity(element);
            return string.IsNullOrEmpty(severity.Key)
                ? null
                : FhirUtils3.CreateCodeableConcept("SNOMED", severity.Key, severity.Value);
        }

        /// <summary>
        /// Any text in ProblemEndDate marks the condition Resolved; an empty or missing value
        /// leaves it Active.
        /// </summary>
        private static Condition.ConditionClinicalStatusCodes ConditionClinicalStatus(XElement element)
        {
            return string.IsNullOrEmpty(element.Content("ProblemEndDate"))
                ? Condition.ConditionClinicalStatusCodes.Active
                : Condition.ConditionClinicalStatusCodes.Resolved;
        }

        /// <summary>
        /// An allergy linked to a problem (ProblemUID present) is Active whatever its end date.
        /// Only an unlinked allergy uses ProblemEndDate to choose Resolved.
        /// </summary>
        private static AllergyIntolerance.AllergyIntoleranceClinicalStatus AllergyClinicalStatus(XElement element)
        {
            if (string.IsNullOrEmpty(element.Content("ProblemUID")))
            {
                return string.IsNullOrEmpty(element.Content("ProblemEndDate"))
                    ? AllergyIntolerance.AllergyIntoleranceClinicalStatus.Active
                    : AllergyIntolerance.AllergyIntoleranceClinicalStatus.Resolved;
            }

            return AllergyIntolerance.AllergyIntoleranceClinicalStatus.Active;
        }

        /// <summary>
        /// Matching ignores case, so "Major" gives High and "MINOR" gives Low. Any other value
        /// gives null, and criticality is left unset.
        /// </summary>
        private static AllergyIntolerance.AllergyIntoleranceCriticality? Criticality(XElement element)
        {
            var severity = element.Content("ProblemSeverity");
            switch (severity.ToLowerInvariant())
            {
                case "minor":
                    return AllergyIntolerance.AllergyIntoleranceCriticality.Low;
                case "major":
                    return AllergyIntolerance.AllergyIntoleranceCriticality.High;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Builds the observation value from the Value and Units elements. An empty Units value
        /// gives a null unit instead of an empty string.
        /// </summary>
        private static Quantity ToQuantity(XElement element)
        {
            var value = element.Content("Value");

            if (string.IsNullOrEmpty(value))
            {
                return null;
            }

            // Text that will not parse (letters, say) gives no quantity rather than a wrong 0. For
            // example, "1.5e2" parses to 150 and "-1,250" to -1250.
            if (!decimal.TryParse(
                value,
                NumberStyles.Float | NumberStyles.AllowThousands,
                CultureInfo.InvariantCulture,
                out var valueDecimal))
            {
                return null;
            }
            var units = element.Content("Units");

            return new Quantity
            {
                Value = valueDecimal,
                Unit = string.IsNullOrEmpty(units) ? null : units,
            };
        }

        /// <summary>
        /// Returns the text of each Line child in document order. With no Line children the array
        /// is empty.
        /// </summary>
        private static string[] GetNarrativeLines(XContainer element)
        {
            return element.Elements("Line").Select(line => line.Value).ToArray();
        }

        /// <summary>
        /// Each comment becomes an annotation extension. A null or empty collection adds nothing.
        /// </summary>
        private static void AddComments(IExtendable extendable, ICollection<string> comments)
        {
            if (Utils.IsNullOrEmpty(comments))
            {
                return;
            }

            FhirUtils3.AsAnnotationList(comments, false)
                .ForEach(annotation =>
                    extendable.TryAddExtension("http://fhir.mireto.com/annotation", annotation));
        }

        /// <summary>
        /// Overload for a named element that returns a SimpleQuantity. If the text cannot be turned
        /// into a quantity, an empty SimpleQuantity still carries the original text.
        /// </summary>
        private static SimpleQuantity ToQuantity(XElement element, string item)
        {
            var value = element.Content(item);

            if (string.IsNullOrEmpty(value))
            {
                return null;
            }

            var fhirQuantity = FhirUtils3.ToSimpleQuanity(value) ?? new SimpleQuantity();

            // In addition to the structured data (if it exists) the original string is stored as an extension
            fhirQuantity.TryAddExtension("http://fhir.mireto.com/asText", value);
            return fhirQuantity;
        }

        /// <summary>
        /// With no Ingredient elements there is no reaction. One ingredient gives a coded
        /// substance. Two or more give a single reaction whose substance is only the text from
        /// DisplayIngredientName, with no code.
        /// </summary>
        private static List<AllergyIntolerance.ReactionComponent> ReactionComponent(XContainer element)
        {
            var ingredients = element.Elements("Ingredient").ToArray();

            switch (ingredients.Length)
            {
                case 0:
                    return null;

                case 1:
                    return SingleIngredient(ingredients.FirstOrDefault());

                default:
                    var name = DisplayIngredientName(ingredients);

                    return new List<AllergyIntolerance.ReactionComponent>
                    {
                        new AllergyIntolerance.ReactionComponent
                        {
                            Manifestation = FhirUtils3.DrugAllergyConcept(),
                            Substance = FhirUtils3.CreateCodeableConcept(name)
                        }
                    };
            }
        }

        /// <summary>
        /// A Multilex scheme, matched in any case, gets "/IngredientID" appended with its casing
        /// kept: "Multilex" becomes "Multilex/IngredientID". When no concept can be made, the
        /// reaction list is null.
        /// </summary>
        private static List<AllergyIntolerance.ReactionComponent> SingleIngredient(XElement ingredient)
        {
            if (ingredient == null)
            {
                return null;
            }

            var scheme = ingredient.Content("Scheme");

            if (scheme.ToLowerInvariant() == "multilex")
            {
                scheme += "/IngredientID";
            }

            var codes = FhirUtils3.CreateCodeableConcept(scheme, ingredient.Content("IngredientID"), ingredient.Content("Name"));

            return codes == null
                ? null
                : new List<AllergyIntolerance.ReactionComponent>
                {
                    new AllergyIntolerance.ReactionComponent
                    {
                        Manifestation = FhirUtils3.DrugAllergyConcept(),
                        Substance = codes
                    }
                };
        }

        /// <summary>
        /// A repeat issue is always Completed. Otherwise EndDate is tried, then ReviewDate, with
        /// MinValue meaning no date. A date before today ends the request: Stopped for a master,
        /// Completed for others. For example, an EndDate of yesterday gives Stopped for a master,
        /// while an EndDate of today still gives Active, because the comparison is strict.
        /// </summary>
        private static MedicationRequest.MedicationRequestStatus? ToPrescriptionStatus(XElement element, bool isRepeatMaster, bool isRepeatIssue)
        {
            if (isRepeatIssue)
            {
                return MedicationRequest.MedicationRequestStatus.Completed;
            }

            var endDate = DateUtils.FhirDateToDate(element.Content("EndDate"));

            if (endDate == DateTime.MinValue)
            {
                endDate = DateUtils.FhirDateToDate(element.Content("ReviewDate"));
            }

            var isComplete = endDate != DateTime.MinValue && endDate < DateTime.Today;
            if (isRepeatMaster && isComplete)
            {
                return MedicationRequest.MedicationRequestStatus.Stopped;
            }

            return isComplete ? MedicationRequest.MedicationRequestStatus.Completed : MedicationRequest.MedicationRequestStatus.Active;
        }

        /// <summary>
        /// The Dose text is kept as written in Dosage.Text, without parsing. An empty dose gives no
        /// dosage list.
        /// </summary>
        private static List<Dosage> DosageInstruction(string dosage)
        {
            if (string.IsNullOrEmpty(dosage))
            {
                return null;
            }

            return new List<Dosage>
            {
                new Dosage
                {
                    Text = dosage
                }
            };
        }

        /// <summary>
        /// The validity period ends at EndDate or, when that is absent, at ReviewDate. It starts at
        /// the date chosen in ToMedicationRequest.
        /// </summary>
        private static MedicationRequest.DispenseRequestComponent DispenseInfo(EventItem eventItem, string eventDate)
        {
            var quantity = ToQuantity(eventItem.Element, "Quantity");
            var endDate = eventItem.EventDateAsString("EndDate") ?? eventItem.EventDateAsString("ReviewDate");
            return new MedicationRequest.DispenseRequestComponent
            {
                Quantity = quantity,
                ValidityPeriod = CreatePeriod(eventDate, endDate),
            };
        }

        /// <summary>
        /// Without a start date there is no period at all, even when an end date exists.
        /// </summary>
        private static Period CreatePeriod(string start, string end)
        {
            return string.IsNullOrEmpty(start)
                ? null
                : new Period { Start = start, End = end };
        }

        /// <summary>
        /// A missing or zero day count gives no duration. For example, 28 becomes a Duration of 28
        /// with unit "Days" and UCUM code "d".
        /// </summary>
        private static Duration DurationDays(XElement element, string name)
        {
            var value = element.ContentAsInteger(name);
            if (value == null || value == 0)
            {
                return null;
            }
            return new Duration
            {
                Value = value,
                Unit = "Days",
                System = "http://unitsofmeasure.org",
                Code = "d"
            };
        }

        /// <summary>
        /// Records the LastIssueDate element as an extension on the master record.
        /// </summary>
        private static void AddLastIssue(IExtendable extendable, EventItem eventItem)
        {
            extendable.TryAddExtension("http://fhir.mireto.com/lastIssueDate", eventItem.EventDateAsString("LastIssueDate"));
        }

        /// <summary>
        /// Collects EndReason, EndNotes and free text in that fixed order. If no annotation ends up
        /// in the list, null is returned so that Note stays unset.
        /// </summary>
        private static List<Annotation> BuildNotes(XElement element)
        {
            var notes = new List<Annotation>();

            foreach (var name in new[] { "EndReason", "EndNotes", FreeText })
            {
                notes.AddAnnotation(name, element.Content(name));
            }

            return notes.Count == 0 ? null : notes;
        }
    }
}
