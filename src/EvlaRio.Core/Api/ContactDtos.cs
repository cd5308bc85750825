/*
 * Data types for the personal address book and the company directory, exchanged as JSON through
 * Newtonsoft.Json. ContactChanges delivers a cursor and the changed contacts, each with uid,
 * deleted flag and version. Phone numbers sit in a nested Phones object. DirectoryEntry is a
 * separate, flatter shape with no uid or version.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace EvlaRio.Core.Api
{
    // Ein Kontakt des persönlichen Adressbuchs.
    public sealed class Contact
    {
        [JsonProperty("uid")] public string Uid { get; set; }
        [JsonProperty("deleted")] public bool Deleted { get; set; }
        [JsonProperty("version")] public long Version { get; set; }
        [JsonProperty("displayName")] public string DisplayName { get; set; }
        [JsonProperty("firstName")] public string FirstName { get; set; }
        [JsonProperty("lastName")] public string LastName { get; set; }
        [JsonProperty("company")] public string Company { get; set; }
        [JsonProperty("jobTitle")] public string JobTitle { get; set; }
        /// <summary>
        /// An empty list by default, so a contact without "emails" in the JSON can be enumerated
        /// directly.
        /// </summary>
        [JsonProperty("emails")] public List<string> Emails { get; set; } = new List<string>();
        /// <summary>
        /// Unlike Emails, this has no initializer, so it is null when the JSON has no "phones"
        /// object, and readers must check it before reading any number.
        /// </summary>
        [JsonProperty("phones")] public Phones Phones { get; set; }
        [JsonProperty("street")] public string Street { get; set; }
        [JsonProperty("zip")] public string Zip { get; set; }
        [JsonProperty("city")] public string City { get; set; }
        [JsonProperty("country")] public string Country { get; set; }
        [JsonProperty("website")] public string Website { get; set; }
        [JsonProperty("notes")] public string Notes { get; set; }
    }

    public sealed class Phones
    {
        [JsonProperty("business")] public string Business { get; set; }
        [JsonProperty("mobile")] public string Mobile { get; set; }
        [JsonProperty("home")] public string Home { get; set; }
        [JsonProperty("fax")] public string Fax { get; set; }
    }

    public sealed class ContactChanges
    {
        /// <summary>
        /// Unlike CalendarChanges, this batch has only a cursor and no level.
        /// </summary>
        [JsonProperty("cursor")] public long Cursor { get; set; }
        [JsonProperty("contacts")] public List<Contact> Contacts { get; set; } = new List<Contact>();
    }

    // Ein Eintrag des Firmenadressbuchs.
    public sealed class DirectoryEntry
    {
        [JsonProperty("address")] public string Address { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        /// <summary>„mailbox" oder „alias".</summary>
        [JsonProperty("type")] public string Type { get; set; }
        /// <summary>
        /// A separate flag, not derived from Type, so any combination of Type and Group can arrive.
        /// </summary>
        [JsonProperty("group")] public bool Group { get; set; }
    }
}
