/*
 * Wraps the shared SlotInfo base with FHIR STU3 helpers. Each constructor forwards straight to the
 * base for its source: an encoded id, a bare start and duration, clinic plus slot XML, or
 * appointment XML. Create and FromXml pick among them, and the slot type is exposed as a coded
 * concept.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Common;
using Hl7.Fhir.Model;
using static Fhir3.FhirUtils3;

namespace TppAdapter.Fhir3
{
    public class SlotInfo3 : SlotInfo
    {
        public SlotInfo3(string encodedSlotId, DateTime start, int duration) : base(encodedSlotId, start, duration)
        {
        }

        public SlotInfo3(DateTime start, int duration) : base(start, duration)
        {
        }

        public SlotInfo3(XElement clinic, XElement slot) : base(clinic, slot)
        {
        }

        public SlotInfo3(XElement appointment) : base(appointment)
        {
        }

        public static SlotInfo3 Create(string encodedSlotId, DateTime start, int duration)
        {
            // A null or empty id falls through to the start-and-duration constructor, so callers
            // may pass whatever slot identifier an incoming appointment carried.
            return !string.IsNullOrEmpty(encodedSlotId)
                ? new SlotInfo3(encodedSlotId, start, duration)
                : new SlotInfo3(start, duration);
        }

        public static SlotInfo3 FromXml(XElement clinic, XElement slot)
        {
            return new SlotInfo3(clinic, slot);
        }

        public List<CodeableConcept> SlotTypeAsCodeableConceptList()
        {
            // The code is the URL-safe Base64 of the type text and the display is the raw text,
            // matching the value set codes built by the converter; a missing type yields null, not
            // an empty list.
            return string.IsNullOrEmpty(SlotType)
                ? null
                : CreateCodeableConceptList("http://galrifen.com/systmone/slottype", FileUtils.UrlSafeBase64Encode(SlotType), SlotType);
        } 
    }
}
