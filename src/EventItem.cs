/*
 * Wraps one item of an event's XML and reads values from it lazily. Create pairs an item element
 * with its parent event element and a per-event index. Each property reads from the parent
 * (encounter id, clinician, date, location) or from the item on first access, then stores the
 * result in a private field. Because this is a struct, a cached value lives only in the copy whose
 * property was read.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace TppAdapter
{
    using Common;

    // Performance is a consideration as this is being executed
    // against large event lists frequently.


    // The element holding the data we want to report on, e.g. Medication.
    // N.B. There may be more than 1 of these per event.

    // A single event, e.g. Medication or Allergy History.
    // N.B. The EventUID remains the same but the _itemId differs.
    public struct EventItem
    {
        /// <summary>
        /// Null when the value was made by the one-argument Create; Name and EventDate would then
        /// fail, so only the parent-based members are usable on such a value.
        /// </summary>
        public XElement Element { get; private set; }

        public string Name => Element.Name.LocalName;

        // e.g. DE65C44F-7A5E-224B-9D84-88F87B8A033E
        public string EncounterId
        {
            get
            {
                // Empty content is turned into null below, so an empty EventUID is read again on
                // every access.
                if (_encounterId != null)
                    return _encounterId;

                _encounterId = _parentElement.Content("EventUID");

                if (string.IsNullOrEmpty(_encounterId))
                    _encounterId = null;

                return _encounterId;
            }
        }

        // e.g. DE65C44F-7A5E-224B-9D84-88F87B8A033E-1
        public string EventId
        {
            get
            {
                if (_eventId != null)
                    return _eventId;

                // The index suffix separates items that share one EventUID. EncounterId "ABC" with
                // _itemId 2 gives "ABC-2", while _itemId 0 (a single-item event) gives "ABC"
                // unchanged.
                return _eventId = _itemId > 0
                    ? $"{EncounterId}-{_itemId}"
                    : EncounterId;
            }
        }

        public KeyValuePair<string, string> Clinician
        {
            get
            {
                // A separate flag is needed because KeyValuePair is a struct and has no null state
                // to mark "not read yet".
                if (_clinicianPopulated)
                    return _clinician;

                var name = _parentElement.Content("DoneBy");
                var id = _parentElement.Content("UserName"); // clinician

                _clinicianPopulated = true;
                // The key is the clinician's UserName and the value is the DoneBy display name.
                return _clinician = new KeyValuePair<string, string>(id, name);
            }
        }

        public DateTime EncounterDate
        {
            get
            {
                // DateTime.MinValue marks "not loaded", so a date that comes back as MinValue is
                // parsed again on each access.
                if (_encounterDate != DateTime.MinValue)
                    return _encounterDate;

                return _encounterDate = _parentElement.Content("DateTime").FhirToDateTime();
            }
        }

        public string EncounterDateAsString
        {
            get
            {
                if (_encounterDateAsFhirDate != null)
                    return _encounterDateAsFhirDate;

                return _encounterDateAsFhirDate = EncounterDate.ToFhirDateString();
            }
        }

        public string EncounterDateTimeAsString
        {
            get
            {
                if (_encounterDateAsFhirDateTime != null)
                    return _encounterDateAsFhirDateTime;

                return _encounterDateAsFhirDateTime = EncounterDate.ToFhirDateOrDateTime();
            }
        }

        public string EventDateAsString(string name)
        {
            var eventDate = EventDate(name);
            // Returns null when the item's date is DateTime.MinValue. This value is not cached; it
            // reads the item element on every call.
            return eventDate != DateTime.MinValue
                ? eventDate.ToFhirDateString()
                : null;
        }

        public DateTime EventDate(string name)
        {
            return Element.Content(name).FhirToDateTime();
        }
        
        public string Location
        {
            get
            {
                if (_location != null)
                    return _location;

                // As with EncounterId, empty DoneAt text becomes null and is read again on each
                // access.
                _location = _parentElement.Content("DoneAt");

                if (string.IsNullOrEmpty(_location))
                    _location = null;

                return _location;
            }
        }

        // Cached values.
        private int _itemId;
        private XElement _parentElement;
        private string _encounterId;
        private string _eventId;
        private DateTime _encounterDate;
        private string _encounterDateAsFhirDate;
        private string _encounterDateAsFhirDateTime;
        private KeyValuePair<string, string> _clinician;
        private bool _clinicianPopulated;
        private string _location;
        
        /// <summary>
        /// The item index controls the EventId suffix; pass 0 when the event has only one item.
        /// </summary>
        public static EventItem Create(XElement element, XElement parentEvent, int itemId)
        {
            if (element == null)
                throw new ArgumentNullException(nameof(element));

            if (parentEvent == null)
                throw new ArgumentNullException(nameof(parentEvent));

            // The object initializer can set private fields because it runs inside the struct
            // itself.
            return new EventItem {Element = element, _parentElement = parentEvent, _itemId = itemId};
        }

        public static EventItem Create(XElement parentEvent)
        {
            if (parentEvent == null)
                throw new ArgumentNullException(nameof(parentEvent));

            return new EventItem {_parentElement = parentEvent};
        }
    }
}
