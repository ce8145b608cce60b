/*
 * Turns clinical event XML, each wrapped in an EventItem, into DSTU1 FHIR resources and hands them
 * to the base class as bundle entries. Start must run before any Add method, because it creates
 * the medication cache, the blood pressure linker and the patient reference that every builder
 * uses. Each Add override picks a To* builder, and the builder fills the resource from the event's
 * child elements through the coding and quantity helpers. Medications are collected and
 * deduplicated in _knownMedication, and blood pressure observations wait in _bloodPressures for a
 * partner. Finish then writes out the cached medications and any blood pressure entries that were
 * never paired.
 */
extern alias Dstu1;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Common;
using static Common.Utils;
using ClinicalCodeMapping.Vaccine;
using Fhir1;
using Hl7.Fhir.Model;

namespace TppAdapter.Fhir1
{
	using Dstu1::Hl7.Fhir.Model;
	public class FhirEntries1: FhirEntries<BundleEntry>
	{
		/// <summary>
		/// Holds blood pressure entries until TryToLinkWith can pair them; entries that never find
		/// a partner come back from GetOrphans in Finish.
		/// </summary>
		private BloodPressureLinkByGroup _bloodPressures;
		/// <summary>
		/// Keyed by "med." plus the prescribing event id; the values become entries only in Finish,
		/// so medications follow all other resources in the output.
		/// </summary>
		private Dictionary<string, Medication> _knownMedication;
		/// <summary>
		/// Built once in Start and set as Subject or Patient on every resource, so all resources
		/// point at the same patient.
		/// </summary>
		private ResourceReference _patientReference;

		public FhirEntries1(IEnumerable<XElement> events, string patientId, HashSet<string> practitioners): base(events, patientId, practitioners) {}

		/// <summary>
		/// Replaces all three fields, so a second call would drop any cached medications and
		/// unpaired blood pressures that Finish has not yet written.
		/// </summary>
		protected override void Start(string patientId)
		{
			_knownMedication = new Dictionary<string, Medication>();
			_bloodPressures = new BloodPressureLinkByGroup();
			_patientReference = FhirUtils.CreateNameValueResourceReference(FhirResourceReference.Patient, patientId, null);
		}

		/// <summary>
		/// Medications come out first, then the blood pressure orphans; both are deferred because
		/// they depend on every event having been seen.
		/// </summary>
		protected override void Finish()
		{
			foreach (var keyValue in _knownMedication)
			{
				AddResource(keyValue.Value);
			}
			foreach (var bpEntry in _bloodPressures.GetOrphans())
			{
				AddEntry(bpEntry);
			}
		}

		protected override void AddEncounter(EventItem eventItem)
		{
			AddResource(ToEncounter(eventItem));
		}

		protected override void AddClinicalCode(EventItem eventItem)
		{
			// An Allergy child is tested first, so an allergy that also has a ProblemUID still
			// becomes an AllergyIntolerance, and ToAllergy then marks it active. A non-allergy
			// with a ProblemUID becomes a Condition, and anything else becomes an Observation.
			var isCondition = !string.IsNullOrEmpty(eventItem.Element.Content("ProblemUID"));
			var resourceEntry = FhirUtils.CreateResourceEntry(eventItem.Element.ElementExists("Allergy")
				? ToAllergy(eventItem)
				: isCondition
				? ToCondition(eventItem)
				: ToObservation(eventItem));
			// Blood pressure entries skip the plain AddEntry path and go through the linker, which
			// may hold them back or release them together with their partner.
			if (!BloodPressureLink.IsBloodPressure(resourceEntry))
			{
				AddEntry(resourceEntry);
				return;
			}
			AddBloodPressure(resourceEntry, eventItem.EncounterId);
		}

		protected override void AddVaccination(EventItem eventItem)
		{
			AddResource(ToImmunization(eventItem));
		}

		protected override void AddFreeText(EventItem eventItem)
		{
			AddResource(ToFreeTextObservation(eventItem));
		}

		protected override void AddMedicationMaster(EventItem eventItem)
		{
			AddResource(ToMedicationMasterRecord(eventItem));
		}

		protected override void AddPrescriptionIssue(EventItem eventItem)
		{
			AddResource(ToPrescriptionIssue(eventItem));
		}

		protected override void AddDrugSensitivity(EventItem eventItem)
		{
			AddResource(ToDrugSensitivity(eventItem));
		}

		#region Resources

		/// <summary>
		/// The encounter date is set only as the Period end. Participant and Location are null
		/// rather than empty lists when there is no clinician reference or location.
		/// </summary>
		private Encounter ToEncounter(EventItem eventItem)
		{
			var encounter = new Encounter
			{
				Id = eventItem.EncounterId,
				Status = Encounter.EncounterState.Finished,
				Class = Encounter.EncounterClass.Ambulatory,
				Subject = _patientReference,
				Period = new Period {End = eventItem.EncounterDateTimeAsString },
				Participant = ClinicianAsParticipant(eventItem),
				Location = CreateLocationList(eventItem)
			};
			return encounter;
		}

		private Resource ToCondition(EventItem eventItem)
		{
			var condition = new Condition
			{
				Id = eventItem.EventId,
				Asserter = ClinicianAsResourceReference(eventItem),
				Code = ClinicalCoding(eventItem.Element),
				DateAsserted = eventItem.EncounterDateAsString,
				Subject = _patientReference,
				Notes = ToFreeText(eventItem.Element, "FreeText"),
				Severity = SeverityCoding(eventItem.Element),
				Encounter = FhirUtils.CreateNameValueResourceReference(FhirResourceReference.Encounter, eventItem.EncounterId, null)
			};
			// An ended problem gets no activeProblem extension at all, rather than one set to
			// false.
			if (string.IsNullOrEmpty(eventItem.Element.Content("ProblemEndDate")))
			{
				FhirUtils.AddExtension(condition, "http://fhir.vendor.example/activeProblem", new FhirBoolean(true));
			}
			return condition;
		}

		private Resource ToAllergy(EventItem eventItem)
		{
			// The substance is a display-only reference built from the Code/Term text, while the
			// full coding goes into the codeList extension below.
			var codeDisplayTerm = DisplayTerm(eventItem.Element);
			var allergyIntolerance = new AllergyIntolerance
			{
				Id = eventItem.EventId,
				Criticality_ = Criticality(eventItem.Element),
				RecordedDate = eventItem.EncounterDateAsString,
				Recorder = ClinicianAsResourceReference(eventItem),
				Subject = _patientReference,
				Substance = FhirUtils.SimpleResourceReference(codeDisplayTerm),
				Status = AllergyIntolerance.SensitivityStatus.Confirmed,
				SensitivityType_ = AllergyIntolerance.SensitivityType.Allergy,
			};
			FhirUtils.AddExtension(allergyIntolerance, "http://fhir.mireto.com/codeList", ClinicalCoding(eventItem.Element));
			allergyIntolerance.AddExtension(new KeyValuePair<string, string>("http://fhir.mireto.com/notes", ToFreeText(eventItem.Element, "FreeText")));
			allergyIntolerance.AddAssociatedEncounter(eventItem.EncounterId);
			// Only allergies that are tied to a problem and have no ProblemEndDate are flagged
			// active; an allergy with no ProblemUID gets no flag.
			if (!string.IsNullOrEmpty(eventItem.Element.Content("ProblemUID")) && string.IsNullOrEmpty(eventItem.Element.Content("ProblemEndDate")))
			{
				FhirUtils.AddExtension(allergyIntolerance, "http://fhir.vendor.example/activeProblem", new FhirBoolean(true));
			}
			return allergyIntolerance;
		}

		private Resource ToObservation(EventItem eventItem)
		{
			var observation = BasicObservation(eventItem);
			observation.Name = ClinicalCoding(eventItem.Element);
			observation.Comments = ToFreeText(eventItem.Element, "FreeText");
			// Value stays null when the Value element is missing or will not parse, so an
			// observation may carry only a code.
			observation.Value = ToQuantity(eventItem.Element);
			// The raw Episodicity text is kept as an extension, because the resource has no field
			// for it.
			observation.AddExtension(new KeyValuePair<string, string>(TppConverter.EpisodicityExtension, eventItem.Element.Content("Episodicity")));

			return observation;
		}

		/// <summary>
		/// Every Line element becomes one line of Comments and also one extension, so the narrative
		/// survives both as joined text and as separate lines.
		/// </summary>
		private Observation ToFreeTextObservation(EventItem eventItem)
		{
			var o = BasicObservation(eventItem);
			o.Name = FhirUtils.CreateCodeableConcept("Free text observation");
			var lines = FreeTextLines(eventItem.Element);

			o.Comments = string.Join(Environment.NewLine, lines.Select(kvp => kvp.Value));
			o.AddExtensions(lines);
			return o;
		}
		#endregion

		#region
		/// <summary>
		/// Shared base for coded and free-text observations: Issued comes from the encounter date,
		/// status is always Final and reliability Unknown.
		/// </summary>
		private Observation BasicObservation(EventItem eventItem)
		{
			var observation = new Observation
			{
				Id = eventItem.EventId,
				Performer = ClinicianAsResourceReferenceList(eventItem),
				Issued = eventItem.EncounterDate.ToNullableDateTimeOffset(),
				Subject = _patientReference,
				Status = Observation.ObservationStatus.Final,
				Reliability = Observation.ObservationReliability.Unknown
			};
			observation.AddAssociatedEncounter(eventItem.EncounterId);
			return observation;
		}

		/// <summary>
		/// The vaccine name and part type are used for coding and are also kept raw in extensions,
		/// so the source text is not lost when the map gives a different term. LotNumber comes from
		/// the BatchNumber element.
		/// </summary>
		protected Immunization ToImmunization(EventItem eventItem)
		{
			var vaccine = eventItem.Element.Content("Name");
			var part = eventItem.Element.Content("PartType");
			var immunization = new Immunization()
			{
				Id = eventItem.EventId,
				Date = eventItem.EncounterDateAsString,
				Performer = ClinicianAsResourceReference(eventItem),
				VaccineType = CodesFromVaccineMap(vaccine, part),
				Subject = _patientReference,
				DoseQuantity = ToDosageQuantity(eventItem.Element),
				RefusedIndicator = false,
				Reported = false,
				LotNumber = ToFreeText(eventItem.Element, "BatchNumber")
			};
			immunization.AddExtension(new KeyValuePair<string, string>(TppConverter.VaccineNameExtension, vaccine));
			immunization.AddExtension(new KeyValuePair<string, string>(TppConverter.VaccinePartTypeExtension, part));
			immunization.AddExtension(new KeyValuePair<string, string>("http://fhir.mireto.com/notes", eventItem.Element.Content("Notes")));
			immunization.AddAssociatedEncounter(eventItem.EncounterId);
			return immunization;
		}

		/// <summary>
		/// Chooses the richest coding the map allows. Both name and part empty gives text
		/// "Unknown"; a name with no part gives text-only of the name; an unmapped pair also gives
		/// the name as text; a mapped but uncoded pair gives its CTV3 term. A coded pair gets
		/// SNOMED twice, as a relative-scheme coding and as a generic FHIR coding, plus READ2 in
		/// both forms when a Read code exists.
		/// </summary>
		protected static CodeableConcept CodesFromVaccineMap(string vaccine, string part)
		{
			if (string.IsNullOrEmpty(vaccine) || string.IsNullOrEmpty(part))
				return FhirUtils.CreateCodeableConcept(string.IsNullOrEmpty(vaccine) ? "Unknown" : vaccine);
			var vaccMap = VaccineMap.FindVaccine(vaccine, part);
			if (vaccMap == null)
				return FhirUtils.CreateCodeableConcept(vaccine);
			if (!vaccMap.IsCoded)
			{
				return FhirUtils.CreateCodeableConcept(vaccMap.Ctv3Term);
			}
			var codeableConcept = FhirUtils.CreateCodeableConcept("SNOMED", vaccMap.SnomedCode, vaccMap.SnomedTerm, System.UriKind.Relative);
			FhirUtils.AddGenericFhirCoding(codeableConcept, "SNOMED", vaccMap.SnomedCode, vaccMap.SnomedTerm);
			if (string.IsNullOrEmpty(vaccMap.ReadCode))
				return codeableConcept;
			FhirUtils.AddCoding(codeableConcept, "READ2", vaccMap.ReadCode, vaccMap.ReadTerm, System.UriKind.Relative);
			FhirUtils.AddGenericFhirCoding(codeableConcept, "READ2", vaccMap.ReadCode, vaccMap.ReadTerm);
			return codeableConcept;
		}

		private Resource ToMedicationMasterRecord(EventItem eventItem)
		{
			var medicationPrescription = ToMedicationPrescription(eventItem);
			// Master records carry their type, last issue date, repeat limit and supply length,
			// none of which plain issues set.
			medicationPrescription.AddExtension(new KeyValuePair<string, string>("http://fhir.vendor.example/prescriptionType", PrescriptionType.Master.ToString()));
			medicationPrescription.AddExtension(new KeyValuePair<string, string>("http://fhir.vendor.example/lastIssueDate", eventItem.EventDateAsString("LastIssueDate")));
			// Dispense is always set by ToMedicationPrescription through DispenseInfo, so these
			// assignments always have an object to write to.
			medicationPrescription.Dispense.NumberOfRepeatsAllowed = eventItem.Element.ContentAsInteger("MaxIssues");
			medicationPrescription.Dispense.ExpectedSupplyDuration = DurationDays(eventItem.Element, "IssueDurationDays");
			return medicationPrescription;
		}

		
		protected Resource ToPrescriptionIssue(EventItem eventItem)
		{
			var medicationPrescription = ToMedicationPrescription(eventItem);
			// The presence of a RepeatIssue element, whatever its content, decides between
			// RepeatIssue and Issue.
			var repeatIssue = eventItem.Element.ElementExists("RepeatIssue");
			medicationPrescription.AddExtension(new KeyValuePair<string, string>("http://fhir.vendor.example/prescriptionType", (repeatIssue ? PrescriptionType.RepeatIssue : PrescriptionType.Issue).ToString()));
			return medicationPrescription;
		}

		private MedicationPrescription ToMedicationPrescription(EventItem eventItem)
		{
			var medicationPrescription = new MedicationPrescription
			{
				Id = eventItem.EventId,
				DateWritten = eventItem.EventDateAsString("StartDate") ?? eventItem.EncounterDateAsString,
				Status = ToPrescriptionStatus(eventItem.Element),
				Patient = _patientReference,
				Prescriber = ClinicianAsResourceReference(eventItem),
				Medication = AddMedication(eventItem.Element, eventItem.EventId),
				DosageInstruction = DosageInstruction(eventItem.Element.Content("Dose")),
				Dispense = DispenseInfo(eventItem),
				Encounter = FhirUtils.CreateNameValueResourceReference(FhirResourceReference.Encounter, eventItem.EncounterId, null)
			};
			return medicationPrescription;
		}

		protected Resource ToDrugSensitivity(EventItem eventItem)
		{
			// The ingredients are read once into an array, because both the display name and the
			// coding need them.
			var ingredients = eventItem.Element.Elements("Ingredient").ToArray();
			var ingredientName = DisplayIngredientName(ingredients);
			var allergyIntolerance = new AllergyIntolerance
			{
				Id = eventItem.EventId,
				RecordedDate = eventItem.EncounterDateAsString,
				Recorder = ClinicianAsResourceReference(eventItem),
				Subject = _patientReference,
				Substance = FhirUtils.SimpleResourceReference(ingredientName),
				Status = AllergyIntolerance.SensitivityStatus.Confirmed,
				SensitivityType_ = AllergyIntolerance.SensitivityType.Allergy
			};
			// The coding is null unless exactly one ingredient is present, so combined
			// sensitivities are recorded by name only.
			FhirUtils.AddExtension(allergyIntolerance, "http://fhir.mireto.com/codeList", IngredientCoding(ingredients));
			allergyIntolerance.AddExtension(new KeyValuePair<string, string>("http://fhir.mireto.com/notes", ToFreeText(eventItem.Element, "FreeText")));
			allergyIntolerance.AddAssociatedEncounter(eventItem.EncounterId);
			return allergyIntolerance;
		}
		#endregion

		#region Utilities
		private void AddResource(Resource resource)
		{
			// Builders may give null, and such results add nothing instead of an empty entry.
			if (resource == null) return;
			AddEntry(FhirUtils.CreateResourceEntry(resource));
		}

		private void AddBloodPressure(ResourceEntry resourceEntry, string encounterId)
		{
			if (resourceEntry == null) {return;}
			// The encounter id is attached as the observation group before linking, so paired
			// readings from one encounter share the same group value.
			resourceEntry.Resource.AddExtension(new KeyValuePair<string, string>("http://fhir.vendor.example/observationGroup", encounterId));
			// TryToLinkWith may return nothing while the entry waits for its partner, or several
			// entries once a pair is complete.
			AddResourceEntries(_bloodPressures.TryToLinkWith(resourceEntry));
		}

		private void AddResourceEntries(ICollection<ResourceEntry> entries)
		{
			if (entries.IsNullOrEmpty()) return;
			foreach (var entry in entries)
			{
				AddEntry(entry);
			}
		}

		/// <summary>
		/// The id comes from the event, so event "E1" gives "med.E1". A second prescription with
		/// the same event id reuses the cached Medication and does not replace it, while each
		/// caller still gets a new reference carrying the coding text as display.
		/// </summary>
		private ResourceReference AddMedication(XContainer element, string id)
		{
			var codeableConcept = DrugCoding(element);
			if (codeableConcept == null)
				return null;
			var medId = $"med.{id}";
			var reference = FhirUtils.CreateNameValueResourceReference(FhirResourceReference.Medication, medId, codeableConcept.Text);
			if (_knownMedication.ContainsKey(medId)) return reference;
			var medication = new Medication
			{
				Id = medId,
				Code = codeableConcept
			};
			_knownMedication.Add(medId, medication);

			return reference;
		}


		private static List<Encounter.EncounterParticipantComponent> ClinicianAsParticipant(EventItem eventItem)
		{
			var reference = ClinicianAsResourceReference(eventItem);
			return reference == null
				? null
				: new List<Encounter.EncounterParticipantComponent>() { new Encounter.EncounterParticipantComponent() { Individual = reference } };
		}

		private static ResourceReference ClinicianAsResourceReference(EventItem eventItem)
		{
			// With no clinician key only the name is kept as a display reference; with a key the
			// reference points at a Practitioner resource.
			return string.IsNullOrEmpty(eventItem.Clinician.Key)
				? FhirUtils.SimpleResourceReference(eventItem.Clinician.Value)
				: FhirUtils.CreateNameValueResourceReference(FhirResourceReference.Practitioner, eventItem.Clinician.Key, eventItem.Clinician.Value);
		}

		private static List<ResourceReference> ClinicianAsResourceReferenceList(EventItem eventItem)
		{
			var reference = ClinicianAsResourceReference(eventItem);
			return reference == null
				? null
				: new List<ResourceReference>() { reference };
		}

		private static List<Encounter.EncounterLocationComponent> CreateLocationList(EventItem eventItem)
		{
			// An empty location gives a null list rather than a list holding an empty reference.
			return string.IsNullOrEmpty(eventItem.Location)
				? null
				: new List<Encounter.EncounterLocationComponent>() { new Encounter.EncounterLocationComponent() { Location = FhirUtils.SimpleResourceReference(eventItem.Location) } };
		}
		#endregion

		#region Coding

		private static CodeableConcept ClinicalCoding(XContainer element)
		{
			// The ?. lets a null container through, and a missing Code child gives a null coding
			// rather than an empty concept.
			var codeElement = element?.Element("Code");
			return codeElement == null
				? null
				: MakeCodeableConcept(codeElement.Content("Scheme"), codeElement.Content("Code"), codeElement.Content("Term"));
		}

		/// <summary>
		/// Only the exact spelling "Snomed" is rewritten to "SNOMED"; any other scheme passes
		/// through unchanged. Each concept gets both a relative-scheme coding and a generic FHIR
		/// coding.
		/// </summary>
		private static CodeableConcept MakeCodeableConcept(string scheme, string code, string term)
		{
			if (scheme == "Snomed")
			{
				scheme = "SNOMED";
			}
			var codeableConcept = FhirUtils.CreateCodeableConcept(scheme, code, term, UriKind.Relative);
			FhirUtils.AddGenericFhirCoding(codeableConcept, scheme, code, term);
			return codeableConcept;
		}

		private static CodeableConcept SeverityCoding(XElement element)
		{
			var snomedCode = GetSeverity(element);
			// A severity is set only when GetSeverity gives a non-empty code.
			return string.IsNullOrEmpty(snomedCode.Key)
				? null
				: FhirUtils.CreateCodeableConcept("SNOMED", snomedCode.Key, snomedCode.Value, UriKind.Relative);
		}

		private static AllergyIntolerance.Criticality? Criticality(XElement element)
		{
			// Matching ignores case, so "Minor" gives Low and "MAJOR" gives High; any other text,
			// including empty, leaves criticality unset.
			switch (element.Content("ProblemSeverity").ToLowerInvariant())
			{
				case "minor":
					return AllergyIntolerance.Criticality.Low;
				case "major":
					return AllergyIntolerance.Criticality.High;
				default:
					return null;
			}
		}

		private static string DisplayTerm(XContainer element)
		{
			var codeElement = element.Element("Code");
			return codeElement == null
				? null
				: codeElement.Content("Term");
		}


		private static Quantity ToQuantity(XElement element)
		{
			var valueString = element.Content("Value");
			if (string.IsNullOrEmpty(valueString))
				return null;
			decimal valueDecimal;
			// A value that will not parse gives no Quantity rather than a wrong 0.
			if (!decimal.TryParse(valueString, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out valueDecimal))
				return null;
			var units = element.Content("Units");
			// With the invariant culture and AllowThousands, "1,234.5" parses as 1234.5; empty
			// Units is stored as null.
			return new Quantity
			{
				Value = valueDecimal,
				Units = string.IsNullOrEmpty(units) ? null : units
			};
		}

		private static Quantity ToDosageQuantity(XElement element)
		{
			var dosage = element.Content("Dosage");
			if (string.IsNullOrEmpty(dosage)) return null;
			var quantity  = new Quantity();
			// The dosage text is not parsed: it rides as an extension on a Quantity whose value
			// and units stay empty.
			quantity.AddExtension(new KeyValuePair<string, string>(TppConverter.DosageExtension, dosage));
			return quantity;
		}

		private static CodeableConcept IngredientCoding(XElement[] ingredients)
		{
			// The scheme gets "/IngredientID" appended, so "Dmd" becomes "Dmd/IngredientID"; that
			// name does not match the "Snomed" rewrite, and the coding has no term.
			return ingredients.Length != 1
				? null
				: MakeCodeableConcept($"{ingredients[0].Content("Scheme")}/IngredientID", ingredients[0].Content("IngredientID"), null);
		}

		private static Duration DurationDays(XElement element, string name)
		{
			var value = element.ContentAsInteger(name);
			// A missing or zero day count gives no duration; 28 gives 28 "Days" with the UCUM day
			// code "d".
			return value == null || value == 0
				? null
				: new Duration { Value = (decimal?) value, Units = "Days", System = new Uri("http://unitsofmeasure.org"), Code = "d" };
		}
		#endregion

		#region medications
		private static MedicationPrescription.MedicationPrescriptionStatus ToPrescriptionStatus(XElement element)
		{
			// ReviewDate is used only when EndDate gives DateTime.MinValue. The result is
			// Completed only for a known date before today: an end date of yesterday gives
			// Completed, while today or no date at all gives Active.
			var endDate = DateUtils.FhirDateToDate(element.Content("EndDate"));
			if (endDate == DateTime.MinValue)
			{
				endDate = DateUtils.FhirDateToDate(element.Content("ReviewDate"));
			}
			return endDate != DateTime.MinValue && endDate < DateTime.Today
				? MedicationPrescription.MedicationPrescriptionStatus.Completed
				: MedicationPrescription.MedicationPrescriptionStatus.Active;
		}


		private static List<MedicationPrescription.MedicationPrescriptionDosageInstructionComponent> DosageInstruction(string dosage)
		{
			// The whole dose string becomes the text of one instruction, and an empty dose gives
			// no list.
			return string.IsNullOrEmpty(dosage)
				? null
				: new List<MedicationPrescription.MedicationPrescriptionDosageInstructionComponent>{new MedicationPrescription.MedicationPrescriptionDosageInstructionComponent {Text = dosage}};
		}

		private static MedicationPrescription.MedicationPrescriptionDispenseComponent DispenseInfo(EventItem eventItem)
		{
			var quantity = CreatePrescriptionQuantity(eventItem.Element);
			var dispenseComponent = new MedicationPrescription.MedicationPrescriptionDispenseComponent
			{
				Quantity = quantity,
				ValidityPeriod = CreatePeriod(eventItem)
			};
			return dispenseComponent;
		}

		private static Period CreatePeriod(EventItem eventItem)
		{
			var startDate = eventItem.EventDateAsString("StartDate");
			var endDate = eventItem.EventDateAsString("EndDate");
			// The period is dropped only when both dates are empty, so a prescription with just a
			// start date still gets an open-ended period.
			return string.IsNullOrEmpty(startDate) && string.IsNullOrEmpty(endDate)
				? null
				: new Period {Start = startDate, End = endDate};
		}

		private static Quantity CreatePrescriptionQuantity(XElement element)
		{
			// The string is split at its first space after trimming: "28 tablet" gives 28 and
			// "tablet", "2 x 5 ml" gives 2 and "x 5 ml", and "one pack" has no numeric first word,
			// so the whole text becomes units.
			var quantityStr = element.Content("Quantity").Trim();
			if (string.IsNullOrEmpty(quantityStr))
				return null;
			var spacePos = quantityStr.IndexOf(' ');
			if (spacePos == -1)
				return OneWordQuantity(quantityStr);
			var value = (quantityStr.Substring(0, spacePos)).NullableDecimal();
			var units = value == null
				? quantityStr
				: quantityStr.Remove(0, spacePos + 1);
			return new Quantity { Value = value, Units = units };
		}

		private static Quantity OneWordQuantity(string qtyStr)
		{
			// A bare number such as "28" gives a value with no units, and a bare word such as
			// "pack" gives units with no value.
			var value = qtyStr.NullableDecimal();
			var units = value == null ? qtyStr : null;
			return new Quantity { Value = value, Units = units };
		}

		private static CodeableConcept DrugCoding(XContainer element)
		{
			var drugElement = element.Element("Drug");
			var scheme = drugElement.Content("Scheme");
			// "Dmd" products are coded as SNOMED, with ProductID as the code and Name as the term,
			// in both the relative-scheme and generic codings.
			if (scheme == "Dmd")
			{
				scheme = "SNOMED";

			}
			var productId = drugElement.Content("ProductID");
			var name = drugElement.Content("Name");
			var codeableConcept = FhirUtils.CreateCodeableConcept(scheme, productId, name, UriKind.Relative);
			FhirUtils.AddGenericFhirCoding(codeableConcept, scheme, productId, name);
			return codeableConcept;
		}
		#endregion

		#region FreeText
		private static KeyValuePair<string, string>[] FreeTextLines(XContainer element)
		{
			// The lines keep their document order and all share one narrative-line extension key,
			// so the order of the array is the only thing that tells them apart.
			return element.Elements("Line").Select(line => new KeyValuePair<string, string>("http://records.example/systmone#narrativeline", line.Value)).ToArray();
		}
		#endregion
	}
}
