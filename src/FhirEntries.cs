using System;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Linq;

namespace TppAdapter
{
    using Common;

    // Abstract list of FHIR entries. to be implemented by whatever specific FHIR protocol compliance is desired.
    public abstract class FhirEntries<T>
    {

        // GP Events are held within the same GP episode.
        // Event order within the XML, i.e Problem, event1, event2, event3.
        // E.G.  Problem, ClinicalCode, MedicationEvent, ClinicalCode.

        public HashSet<string> Practitioners { get; }
        protected List<T> Entries;

        /// <summary>
        /// Calls the abstract Start and Finish from the constructor, so overrides run before
        /// derived constructors set their fields.
        /// </summary>
        protected FhirEntries(IEnumerable<XElement> events, string patientId, HashSet<string> practitioners)
        {
            Practitioners = practitioners;
            Entries = new List<T>();
            BuildList(events, patientId);
        }

        // Common maneouvre.
        protected void AddEntry(T entry)
        {
            if (entry != null)
                Entries.Add(entry);
        }

        public void AddToList(IList<T> list)
        {
            if (list == null)
                return;

            foreach (var encounter in Entries)
                list.Add(encounter);
        }

        private void BuildList(IEnumerable<XElement> events, string patientId)
        {
            Start(patientId);

            // With null events Start runs but Finish never does.
            if (events == null)
                return;

            SaveEvents(events);

            Finish();
        }

        protected abstract void Start(string patientId);
        protected abstract void Finish();

        protected abstract void AddEncounter(EventItem eventItem);

        protected abstract void AddClinicalCode(EventItem eventItem);

        protected abstract void AddVaccination(EventItem eventItem);

        protected abstract void AddFreeText(EventItem eventItem);

        protected abstract void AddMedicationMaster(EventItem eventItem);

        protected abstract void AddPrescriptionIssue(EventItem eventItem);

        protected abstract void AddDrugSensitivity(EventItem eventItem);

        // N.B. These values differ depending on the context in which they are returned.
        // E.G. <Problem> can be: EventUID, NoLongerActivePatternGUID, ConfidentialProblemUID, EventUID
        // E.G. <Diagnosis> can be: EventUID, NoLongerActiveProblemUID, ConfidentialDiagnosisUID

        private void SaveEvents(IEnumerable<XElement> events)
        {
            foreach (var @event in events)
            {
                var parent = @event;
                // Every event adds its user name, including empty ones when absent.
                Practitioners.Add(@event.Content("UserName")); // username of the person who performed this event

                AddEncounter(EventItem.Create(@event));

                // Sometimes a single EventX element can combine more than 1 event of the same type.
                // e.g. a Medication element can contain multiple medication elements
                //      however, they will all have the same EventUID.
                // In order for FHIR resources to have unique ids each one of these must have a unique id...
                // ... so we generate auto-incrementing local ids for the duration of this element.

                var itemId = 0;
                var elements = @event.Elements().ToList();
                // Numbering starts at 1 only when an event has several children, keeping single
                // children on the plain EventUID.
                var hasMultipleElements = elements.Count() > 1;

                foreach (var element in elements)
                {
                    if (hasMultipleElements)
                        itemId++;

                    var eventItem = EventItem.Create(element, parent, itemId);
                    AddEvent(eventItem);
                }
            }
        }

        private void AddEvent(EventItem eventItem)
        {
            switch (eventItem.Name)
            {
                case "ClinicalCode":
                    AddClinicalCode(eventItem);
                    break;

                case "Vaccination":
                    AddVaccination(eventItem);
                    break;

                case "Narrative":
                    AddFreeText(eventItem);
                    break;

                case "RepeatMedication":
                    AddMedicationMaster(eventItem);
                    break;

                case "Medication":
                    AddPrescriptionIssue(eventItem);
                    break;

                // Presently unsure as to the origin in CoreClinical DrugSensitivity is defined as an
                // enum: Unknown = 0, None = 1, CheckWithPatient = 2, ListAsactive = 3
                // May need to treat the Source as an extention or the information rendered in the AdditionalNote
                // Currently treating as active allergy, but there is further information on AllergyType.
                case "DrugSensitivity":
                    AddDrugSensitivity(eventItem);
                    break;

                // ReSharper disable once RedundantEmptySwitchSection
                // Ignore unknown events silently. Could return the list of ignored and unknown event types for user intervention.
                default:
                    break; 
            }
        }

        protected static string ToFreeText(XElement element, string name = "FreeText")
        {
            var freeText = element.Content(name);

            return string.IsNullOrEmpty(freeText) ? null : freeText;
        }

        // Maps the SystmOne 'ProblemSeverity' to a SNOMED code and its display text.
        protected static KeyValuePair<string, string> GetSeverity(XElement element)
        {
            // SNOMED codes for mild and severe; any other value gives an empty code and display.
            const string mild         = "255604002";
            const string severe       = "24484000";

            var code = string.Empty;
            var display = string.Empty;

            switch (element.Content("ProblemSeverity").ToLowerInvariant())
            {
                case "minor":
                    code = mild;
                    display = "Mild";
                    break;

                case "major":
                    code = severe;
                    display = "Severe";
                    break;
            }

            return new KeyValuePair<string, string>(code, display);
        }


        // If we map multiple ingredients to a single entry, we still need to list the ingredients.

        protected static string DisplayIngredientName(XElement[] ingredients)
        {
            // For several ingredients only the first one's details prefix the joined names, e.g.
            // "Tablet: A, B".
            switch (ingredients.Length)
            {
                case 0:
                    return null;

                case 1:
                    var ingredient = ingredients.FirstOrDefault();
                    return ingredient == null ? null : ingredient.Content("Name");

                default:
                    var names = string.Join(", ", ingredients.Select(i => i.Content("Name")));
                    var details = ingredients[0].Content("Details");
                    return string.IsNullOrEmpty(details)
                        ? names
                        : $"{details}: {names}";
            }
        }
    }
}
