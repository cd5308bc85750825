// Stand-in for Outlook's object model (Microsoft.Office.Interop.Outlook): its interfaces, event interfaces and enums.
using System;
using System.Collections;

namespace Microsoft.Office.Interop.Outlook
{
    /// <summary>
    /// Only nine of Outlook's default folder kinds are declared here; Outlook also has kinds such
    /// as tasks, notes and journal. The numbers that are declared match Outlook's.
    /// </summary>
    public enum OlDefaultFolders
    {
        olFolderDeletedItems = 3, olFolderOutbox = 4, olFolderSentMail = 5, olFolderInbox = 6, olFolderCalendar = 9,
        olFolderContacts = 10, olFolderDrafts = 16, olFolderSyncIssues = 20, olFolderJunk = 23
    }

    /// <summary>
    /// Outlook's OlItemType also has task, journal, note and distribution-list items, which this
    /// stub does not declare.
    /// </summary>
    public enum OlItemType { olMailItem = 0, olAppointmentItem = 1, olContactItem = 2, olPostItem = 6 }

    public enum OlTableContents { olUserItems = 0, olHiddenItems = 1 }

    public enum OlStoreType { olStoreDefault = 1, olStoreUnicode = 2, olStoreANSI = 3 }

    public enum OlBodyFormat { olFormatUnspecified = 0, olFormatPlain = 1, olFormatHTML = 2, olFormatRichText = 3 }

    public enum OlAttachmentType { olByValue = 1, olByReference = 4, olEmbeddeditem = 5, olOLE = 6 }

    /// <summary>
    /// Outlook also defines Word document, vCard, vCalendar and iCalendar formats, which this stub
    /// leaves out.
    /// </summary>
    public enum OlSaveAsType { olTXT = 0, olRTF = 1, olTemplate = 2, olMSG = 3, olHTML = 5, olMSGUnicode = 9 }

    public enum OlSensitivity { olNormal = 0, olPersonal = 1, olPrivate = 2, olConfidential = 3 }

    public enum OlBusyStatus { olFree = 0, olTentative = 1, olBusy = 2, olOutOfOffice = 3, olWorkingElsewhere = 4 }

    public enum OlRecurrenceType { olRecursDaily = 0, olRecursWeekly = 1, olRecursMonthly = 2, olRecursMonthNth = 3, olRecursYearly = 5, olRecursYearNth = 6 }

    [Flags]
    public enum OlDaysOfWeek { olSunday = 1, olMonday = 2, olTuesday = 4, olWednesday = 8, olThursday = 16, olFriday = 32, olSaturday = 64 }

    public enum OlMailRecipientType { olOriginator = 0, olTo = 1, olCC = 2, olBCC = 3 }

    public enum OlInspectorClose { olSave = 0, olDiscard = 1, olPromptForSave = 2 }

    public delegate void ApplicationEvents_11_ItemSendEventHandler(object Item, ref bool Cancel);
    public delegate void ExplorerEvents_10_SelectionChangeEventHandler();
    public delegate void ExplorerEvents_10_FolderSwitchEventHandler();
    public delegate void InspectorsEvents_NewInspectorEventHandler(Inspector Inspector);
    public delegate void InspectorEvents_10_ActivateEventHandler();
    public delegate void InspectorEvents_10_CloseEventHandler();
    public delegate void ItemEvents_10_ReplyEventHandler(object Response, ref bool Cancel);
    public delegate void ItemEvents_10_ReplyAllEventHandler(object Response, ref bool Cancel);
    public delegate void ItemEvents_10_ForwardEventHandler(object Forward, ref bool Cancel);
    public delegate void MAPIFolderEvents_12_BeforeItemMoveEventHandler(object Item, MAPIFolder MoveTo, ref bool Cancel);

    public interface _Application
    {
        NameSpace Session { get; }
        Inspectors Inspectors { get; }
        Explorer ActiveExplorer();
        object CreateItem(OlItemType ItemType);
        object CreateItemFromTemplate(string TemplatePath, object InFolder = null);
    }

    public interface ApplicationEvents_11_Event
    {
        event ApplicationEvents_11_ItemSendEventHandler ItemSend;
    }

    /// <summary>
    /// In the Outlook interop assembly, Application carries a CoClass, so new Application() starts
    /// Outlook. This interface has none, and the object behind it is built as OutlookApplication.
    /// </summary>
    public interface Application : _Application, ApplicationEvents_11_Event { }

    /// <summary>
    /// Outlook's NameSpace has many more members, such as address lists, Logon and
    /// GetSharedDefaultFolder. Only these are declared in this stub.
    /// </summary>
    public interface NameSpace
    {
        Stores Stores { get; }
        Accounts Accounts { get; }
        Store DefaultStore { get; }
        Recipient CurrentUser { get; }
        string CurrentProfileName { get; }
        MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType);
        object GetItemFromID(string EntryIDItem, object EntryIDStore = null);
        MAPIFolder GetFolderFromID(string EntryIDFolder, object EntryIDStore = null);
        bool CompareEntryIDs(string FirstEntryID, string SecondEntryID);
        void AddStoreEx(object Store, OlStoreType Type);
        object OpenSharedItem(string Path);
        void SendAndReceive(bool showProgressDialog);
    }

    public interface Account
    {
        string SmtpAddress { get; }
        string DisplayName { get; }
        string UserName { get; }
        Store DeliveryStore { get; }
    }

    public interface Accounts : IEnumerable
    {
        int Count { get; }
        Account this[object Index] { get; }
    }

    public interface Store
    {
        string StoreID { get; }
        string DisplayName { get; }
        string FilePath { get; }
        MAPIFolder GetRootFolder();
        MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType);
    }

    public interface Stores : IEnumerable
    {
        int Count { get; }
        Store this[object Index] { get; }
    }

    public interface MAPIFolder
    {
        string Name { get; set; }
        string EntryID { get; }
        string StoreID { get; }
        Store Store { get; }
        object Parent { get; }
        string FolderPath { get; }
        Folders Folders { get; }
        Items Items { get; }
        OlItemType DefaultItemType { get; }
        bool ShowAsOutlookAB { get; set; }
        Table GetTable(object Filter = null, object TableContents = null);
        void MoveTo(MAPIFolder DestinationFolder);
        void Delete();
    }

    public interface MAPIFolderEvents_12_Event
    {
        event MAPIFolderEvents_12_BeforeItemMoveEventHandler BeforeItemMove;
    }

    public interface Folder : MAPIFolder, MAPIFolderEvents_12_Event { }

    public interface Folders : IEnumerable
    {
        int Count { get; }
        MAPIFolder this[object Index] { get; }
        MAPIFolder Add(string Name, object Type = null);
    }

    public interface Items : IEnumerable
    {
        int Count { get; }
        object this[object Index] { get; }
        object Add(object Type = null);
        void Sort(string Property, object Descending = null);
    }

    public interface Table
    {
        bool EndOfTable { get; }
        Columns Columns { get; }
        Row GetNextRow();
    }

    public interface Columns : IEnumerable
    {
        Column Add(string Name);
    }

    public interface Column
    {
        string Name { get; }
    }

    public interface Row
    {
        object this[object Index] { get; }
    }

    public interface PropertyAccessor
    {
        object GetProperty(string SchemaName);
        void SetProperty(string SchemaName, object Value);
        void DeleteProperty(string SchemaName);
    }

    public interface _Explorer
    {
        Selection Selection { get; }
        MAPIFolder CurrentFolder { get; set; }
        AttachmentSelection AttachmentSelection { get; }
    }

    public interface ExplorerEvents_10_Event
    {
        event ExplorerEvents_10_SelectionChangeEventHandler SelectionChange;
        event ExplorerEvents_10_FolderSwitchEventHandler FolderSwitch;
    }

    public interface Explorer : _Explorer, ExplorerEvents_10_Event { }

    public interface Selection : IEnumerable
    {
        int Count { get; }
        object this[object Index] { get; }
    }

    public interface _Inspector
    {
        object CurrentItem { get; }
        void Activate();
        void Close(OlInspectorClose SaveMode);
    }

    public interface InspectorEvents_10_Event
    {
        event InspectorEvents_10_ActivateEventHandler Activate;
        event InspectorEvents_10_CloseEventHandler Close;
    }

    public interface Inspector : _Inspector, InspectorEvents_10_Event { }

    public interface _Inspectors : IEnumerable
    {
        int Count { get; }
        Inspector this[object Index] { get; }
    }

    public interface InspectorsEvents_Event
    {
        event InspectorsEvents_NewInspectorEventHandler NewInspector;
    }

    public interface Inspectors : _Inspectors, InspectorsEvents_Event { }

    /// <summary>
    /// Outlook's mail item has many more properties, methods and events than these. Code that uses
    /// any member not declared here will not compile against this stub.
    /// </summary>
    public interface _MailItem
    {
        string EntryID { get; }
        string MessageClass { get; set; }
        object Parent { get; }
        string Subject { get; set; }
        string Body { get; set; }
        string HTMLBody { get; set; }
        OlBodyFormat BodyFormat { get; set; }
        string To { get; set; }
        string CC { get; set; }
        string BCC { get; set; }
        Recipients Recipients { get; }
        Attachments Attachments { get; }
        AddressEntry Sender { get; set; }
        string SenderName { get; }
        string SenderEmailAddress { get; }
        string SenderEmailType { get; }
        string SentOnBehalfOfName { get; set; }
        Account SendUsingAccount { get; set; }
        bool Sent { get; }
        DateTime SentOn { get; }
        DateTime ReceivedTime { get; }
        DateTime CreationTime { get; }
        DateTime LastModificationTime { get; }
        PropertyAccessor PropertyAccessor { get; }
        void Save();
        void Send();
        void Display(object Modal = null);
        void Delete();
        object Move(MAPIFolder DestFldr);
        MailItem Reply();
        MailItem ReplyAll();
        MailItem Forward();
        void SaveAs(string Path, object Type = null);
    }

    public interface ItemEvents_10_Event
    {
        event ItemEvents_10_ReplyEventHandler Reply;
        event ItemEvents_10_ReplyAllEventHandler ReplyAll;
        event ItemEvents_10_ForwardEventHandler Forward;
    }

    public interface MailItem : _MailItem, ItemEvents_10_Event { }

    public interface PostItem
    {
        string EntryID { get; }
        string MessageClass { get; set; }
        object Parent { get; }
        string Subject { get; set; }
        string Body { get; set; }
        PropertyAccessor PropertyAccessor { get; }
        void Save();
        void Delete();
        object Move(MAPIFolder DestFldr);
    }

    public interface MeetingItem
    {
        string EntryID { get; }
        string MessageClass { get; set; }
        object Parent { get; }
        string Subject { get; set; }
        string Body { get; set; }
        void Delete();
        object Move(MAPIFolder DestFldr);
    }

    public interface ReportItem
    {
        string EntryID { get; }
        string MessageClass { get; set; }
        object Parent { get; }
        string Subject { get; set; }
        string Body { get; set; }
        void Delete();
        object Move(MAPIFolder DestFldr);
    }

    public interface ContactItem
    {
        string EntryID { get; }
        string MessageClass { get; set; }
        DateTime LastModificationTime { get; }
        PropertyAccessor PropertyAccessor { get; }
        string FullName { get; set; }
        string FirstName { get; set; }
        string LastName { get; set; }
        string CompanyName { get; set; }
        string JobTitle { get; set; }
        string Email1Address { get; set; }
        string Email2Address { get; set; }
        string Email3Address { get; set; }
        string BusinessTelephoneNumber { get; set; }
        string MobileTelephoneNumber { get; set; }
        string HomeTelephoneNumber { get; set; }
        string BusinessFaxNumber { get; set; }
        string BusinessAddressStreet { get; set; }
        string BusinessAddressPostalCode { get; set; }
        string BusinessAddressCity { get; set; }
        string BusinessAddressCountry { get; set; }
        string WebPage { get; set; }
        string Body { get; set; }
        void Save();
        void Delete();
        object Move(MAPIFolder DestFldr);
    }

    public interface AppointmentItem
    {
        string EntryID { get; }
        string MessageClass { get; set; }
        DateTime LastModificationTime { get; }
        PropertyAccessor PropertyAccessor { get; }
        string Subject { get; set; }
        string Location { get; set; }
        string Body { get; set; }
        bool AllDayEvent { get; set; }
        DateTime Start { get; set; }
        DateTime End { get; set; }
        DateTime StartUTC { get; set; }
        DateTime EndUTC { get; set; }
        OlBusyStatus BusyStatus { get; set; }
        OlSensitivity Sensitivity { get; set; }
        bool ReminderSet { get; set; }
        int ReminderMinutesBeforeStart { get; set; }
        bool IsRecurring { get; }
        RecurrencePattern GetRecurrencePattern();
        void ClearRecurrencePattern();
        void Save();
        void Delete();
        object Move(MAPIFolder DestFldr);
    }

    public interface RecurrencePattern
    {
        OlRecurrenceType RecurrenceType { get; set; }
        int Interval { get; set; }
        OlDaysOfWeek DayOfWeekMask { get; set; }
        int DayOfMonth { get; set; }
        int MonthOfYear { get; set; }
        int Instance { get; set; }
        bool NoEndDate { get; set; }
        DateTime PatternStartDate { get; set; }
        DateTime PatternEndDate { get; set; }
        DateTime StartTime { get; set; }
        int Duration { get; set; }
        int Occurrences { get; set; }
        Exceptions Exceptions { get; }
        AppointmentItem GetOccurrence(DateTime StartDate);
    }

    public interface Exception
    {
        DateTime OriginalDate { get; }
        bool Deleted { get; }
        AppointmentItem AppointmentItem { get; }
    }

    public interface Exceptions : IEnumerable
    {
        int Count { get; }
        Exception this[object Index] { get; }
    }

    public interface Attachment
    {
        string FileName { get; }
        string DisplayName { get; set; }
        int Size { get; }
        int Index { get; }
        OlAttachmentType Type { get; }
        PropertyAccessor PropertyAccessor { get; }
        void SaveAsFile(string Path);
        void Delete();
    }

    public interface Attachments : IEnumerable
    {
        int Count { get; }
        Attachment this[object Index] { get; }
        Attachment Add(object Source, object Type = null, object Position = null, object DisplayName = null);
        void Remove(int Index);
    }

    public interface AttachmentSelection : IEnumerable
    {
        int Count { get; }
        Attachment this[object Index] { get; }
    }

    public interface Recipient
    {
        string Name { get; }
        string Address { get; }
        int Type { get; set; }
    }

    public interface Recipients : IEnumerable
    {
        int Count { get; }
        Recipient this[object Index] { get; }
        Recipient Add(string Name);
        void Remove(int Index);
    }

    public interface AddressEntry
    {
        string Name { get; }
        string Address { get; }
        string Type { get; }
        ExchangeUser GetExchangeUser();
    }

    public interface ExchangeUser
    {
        string PrimarySmtpAddress { get; }
    }
}
