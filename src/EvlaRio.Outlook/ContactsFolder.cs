/*
 * Maps Outlook contact items to and from Contact records for a synchronised contacts folder.
 * ReadItem copies names, company, job title, up to three e-mail addresses, four phone numbers, the
 * business address, web page and body. Fill writes the same fields back, turning nulls into empty
 * strings so a missing value clears the Outlook field. The remaining overrides pass the base
 * class's item operations straight to ContactItem members.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Outlook;
using EvlaRio.Core.Api;

namespace EvlaRio.Outlook
{
    // Synchronisierter Kontaktordner.
    internal sealed class ContactsFolder : SyncFolder<Contact, ContactItem>
    {
        public ContactsFolder(NameSpace session, MAPIFolder folder) : base(session, folder, "IPM.Contact")
        {
        }

        protected override ContactItem Create()
        {
            return (ContactItem)Folder.Items.Add(OlItemType.olContactItem);
        }

        protected override Contact ReadItem(ContactItem c)
        {
            // DisplayName comes from FullName, null properties become empty strings, and only the
            // business address is mapped.
            return new Contact
            {
                DisplayName = c.FullName ?? "",
                FirstName = c.FirstName ?? "",
                LastName = c.LastName ?? "",
                Company = c.CompanyName ?? "",
                JobTitle = c.JobTitle ?? "",
                Emails = new[] { c.Email1Address, c.Email2Address, c.Email3Address }
                    .Where(a => !string.IsNullOrWhiteSpace(a)).ToList(),
                Phones = new Phones
                {
                    Business = c.BusinessTelephoneNumber ?? "",
                    Mobile = c.MobileTelephoneNumber ?? "",
                    Home = c.HomeTelephoneNumber ?? "",
                    Fax = c.BusinessFaxNumber ?? "",
                },
                Street = c.BusinessAddressStreet ?? "",
                Zip = c.BusinessAddressPostalCode ?? "",
                City = c.BusinessAddressCity ?? "",
                Country = c.BusinessAddressCountry ?? "",
                Website = c.WebPage ?? "",
                Notes = c.Body ?? "",
            };
        }

        protected override void Fill(ContactItem c, Contact v)
        {
            c.FirstName = v.FirstName ?? "";
            c.LastName = v.LastName ?? "";
            // FullName lässt Outlook aus Vor-/Nachname berechnen; nur ohne beide Namen setzen.
            if (string.IsNullOrEmpty(v.FirstName) && string.IsNullOrEmpty(v.LastName))
            {
                c.FullName = v.DisplayName ?? "";
            }
            c.CompanyName = v.Company ?? "";
            c.JobTitle = v.JobTitle ?? "";
            // Addresses beyond the third are not written, and missing ones clear their slot. A
            // list of one address sets Email1 and blanks Email2 and Email3.
            var emails = v.Emails ?? new List<string>();
            c.Email1Address = emails.Count > 0 ? emails[0] : "";
            c.Email2Address = emails.Count > 1 ? emails[1] : "";
            c.Email3Address = emails.Count > 2 ? emails[2] : "";
            // A null Phones object clears all four numbers.
            c.BusinessTelephoneNumber = v.Phones != null ? (v.Phones.Business ?? "") : "";
            c.MobileTelephoneNumber = v.Phones != null ? (v.Phones.Mobile ?? "") : "";
            c.HomeTelephoneNumber = v.Phones != null ? (v.Phones.Home ?? "") : "";
            c.BusinessFaxNumber = v.Phones != null ? (v.Phones.Fax ?? "") : "";
            c.BusinessAddressStreet = v.Street ?? "";
            c.BusinessAddressPostalCode = v.Zip ?? "";
            c.BusinessAddressCity = v.City ?? "";
            c.BusinessAddressCountry = v.Country ?? "";
            c.WebPage = v.Website ?? "";
            // Body nur bei Änderung setzen (wie Kalender).
            if ((c.Body ?? "") != (v.Notes ?? ""))
            {
                c.Body = v.Notes ?? "";
            }
        }

        protected override PropertyAccessor Accessor(ContactItem item) { return item.PropertyAccessor; }
        protected override void Save(ContactItem item) { item.Save(); }
        protected override string EntryId(ContactItem item) { return item.EntryID; }
        protected override DateTime Modified(ContactItem item) { return item.LastModificationTime; }
        protected override ContactItem Move(ContactItem item, MAPIFolder target) { return (ContactItem)item.Move(target); }
        protected override void Remove(ContactItem item) { item.Delete(); }
    }
}
