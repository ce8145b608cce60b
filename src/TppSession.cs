/*
 * Builds the session from the XML the clinical system returns. The constructor does all loading:
 * the chosen site fills in the organisation, each User element becomes a user, and slot and clinic
 * type names are kept as string arrays. SetCurrentPatient is called later with a separate message
 * to update the patient by NHS number.
 */
using Common;
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using static Common.XmlExtensionMethods;

namespace TppAdapter
{
    public class TppSession : ClinicalSystemSession
    {
        public string[] SlotTypeList;

        public string[] ClinicTypeList;

        public TppSession(string xml)
        {
            SupportsPractitioner = true;
            // When no site XML is found, the organisation fields are left as they were.
            SetOrganisation(ElementContainingProperty(xml, "Site", "CurrentSite"));
            LoadUserList(Elements(xml, "User"));
            SlotTypeList = SimpleStringList(xml, "SlotType");
            ClinicTypeList = SimpleStringList(xml, "ClinicType");
        }

        public void SetCurrentPatient(string xml)
        {
            CurrentPatientId = Content(xml, "NHSNumber");
        }

        private void SetOrganisation(string siteXml)
        {
            if (string.IsNullOrEmpty(siteXml)) return;
            ThisOrganisation.Name = Content(siteXml, "Name");
            // The upper-cased identifier is also copied into NationalCode, so both hold the same
            // value.
            ThisOrganisation.Identifier = Content(siteXml, "ID").ToUpperInvariant();
            ThisOrganisation.HouseNameOrFlat = Content(siteXml, "HouseName");
            ThisOrganisation.SetHouseNumberAndSteet
            (
                Content(siteXml, "HouseNumber"),
                Content(siteXml, "Road")
            );
            ThisOrganisation.Locality = Content(siteXml, "Locality");
            ThisOrganisation.Town = Content(siteXml, "Town");
            ThisOrganisation.County = Content(siteXml, "County");
            ThisOrganisation.PostCode = Content(siteXml, "Postcode");
            ThisOrganisation.NationalCode = ThisOrganisation.Identifier;
            ThisOrganisation.Telephone = Content(siteXml, "Telephone");
            ThisOrganisation.Fax = Content(siteXml, "Fax");
        }

        private void LoadUserList(IEnumerable<XElement> users)
        {
            if (users == null) return;
            foreach (var element in users) AddUser(CreateUser(element));
        }

        private User CreateUser(XElement element)
        {
            var nationalCode = Content(element, "NationalID");
            // The national ID counts as a GMC code only when its type is exactly "GMC"; otherwise
            // null is passed on.
            var gmcCode = Content(element, "NationalIDType") == "GMC" ? nationalCode : null;

            var roleCode = Content(element, "RoleCode");
            var role = Content(element, "Role");

            var user = new User
            {
                Title = Content(element, "Title"),
            };
            user.SetFirstAndMiddleNames
            (
                Content(element, "FirstName"),
                Content(element, "MiddleNames")
            );
            user.Surname = Content(element, "Surname");
            user.Id = Content(element, "UserName");
            user.Role = User.GetPractitionerRole(role, nationalCode, gmcCode);
            user.AddIdentifier("NationalCode", nationalCode);
            user.SetRole(roleCode, role);

            // Users without a UserName get an identifier derived from their name.
            if (string.IsNullOrEmpty(user.Id))
            {
                user.SetIdentifierFromName();
            }

            // A CurrentUser child marks the logged-in user; if several users carry it, the last
            // one processed wins.
            if (element.Element("CurrentUser") != null) CurrentUser = user;

            return user;
        }
    }
}
