extern alias Dstu1;
/*
 * Wraps the shared slot model for this converter's FHIR version. It picks a constructor by whether
 * a slot id is present, builds slots from clinic and slot XML, and renders the slot type as a
 * codeable concept.
 */
using AdditionalFhirResources;
using Common;
using Fhir1;
using Hl7.Fhir.Model;
using System;
using System.Xml.Linq;

namespace TppAdapter.Fhir1
{
    using Dstu1::Hl7.Fhir.Model;
    public class SlotInfo1 : SlotInfo
    {
        /// <summary>
        /// A null or empty id uses the constructor without one, so a slot known only by its start
        /// time and duration still gets an object.
        /// </summary>
        public static SlotInfo1 Create(string encodedSlotId, DateTime start, int duration) =>
            (!string.IsNullOrEmpty(encodedSlotId)) ? new SlotInfo1(encodedSlotId, start, duration) : new SlotInfo1(start, duration);

        public SlotInfo1(string encodedSlotId, DateTime start, int duration) : base(encodedSlotId, start, duration)
        {
        }

        public SlotInfo1(DateTime start, int duration) : base(start, duration)
        {
        }

        public SlotInfo1(XElement clinic, XElement slot) : base(clinic, slot)
        {
        }

        public SlotInfo1(XElement appointment) : base(appointment)
        {
        }

        public static SlotInfo1 FromXml(XElement clinic, XElement slot) => new SlotInfo1(clinic, slot);

        public CodeableConcept SlotTypeAsCodeableConcept()
        {
            // Returns null instead of a concept with an empty code, so `CreateSlot` leaves the
            // slot's Type unset. The code is the URL-safe base64 of the type text and the display
            // is the raw text, the same encoding `ToValueSet` uses.
            if (string.IsNullOrEmpty(SlotType)) return null;
            return FhirUtils.CreateCodeableConcept("http://galrifen.com/systmone/slottype", FileUtils.UrlSafeBase64Encode(SlotType), SlotType, UriKind.Absolute);
        }
    }
}
