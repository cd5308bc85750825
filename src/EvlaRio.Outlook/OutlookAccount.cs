/*
 * Picks the SMTP address that identifies the Outlook user. The account whose delivery store is the
 * default store wins; otherwise the first account with an address-shaped SMTP address, otherwise
 * the session's current user. Every Outlook access is wrapped, so any failure, even a broken
 * session, yields null instead of an exception.
 */
using System;
using System.Runtime.InteropServices;

namespace EvlaRio.Outlook
{
    using Outlook = Microsoft.Office.Interop.Outlook;

    // Die SMTP-Adresse des Outlook-Kontos, dessen Ablage die Standardablage ist.
    internal static class OutlookAccount
    {
        /// <summary>
        /// Returns a trimmed address or null. A null app ends in the outer catch and returns null.
        /// </summary>
        public static string DefaultSmtpAddress(Outlook.Application app)
        {
            try
            {
                Outlook.NameSpace session = app.Session;

                // Das Konto, das in die Standardablage zustellt, hat Vorrang.
                string storeId = null;
                // Without a readable default store id, the loop only collects the first usable
                // address and never matches a store.
                try { storeId = session.DefaultStore?.StoreID; }
                catch (COMException) { }

                string first = null;
                // Accounts whose address can't be read or doesn't look like one are skipped
                // entirely, so they can be neither the first candidate nor the match.
                foreach (Outlook.Account account in session.Accounts)
                {
                    try
                    {
                        string address;
                        try { address = account.SmtpAddress; }
                        catch (COMException) { continue; }

                        if (!LooksLikeAddress(address))
                        {
                            continue;
                        }
                        if (first == null)
                        {
                            first = address;
                        }
                        if (storeId != null)
                        {
                            try
                            {
                                // Store ids are compared as plain strings. An account whose
                                // delivery store throws can still serve as the first candidate.
                                if (account.DeliveryStore?.StoreID == storeId)
                                {
                                    return address.Trim();
                                }
                            }
                            catch (COMException)
                            {
                            }
                        }
                    }
                    finally
                    {
                        // Each account COM object is released after its iteration, also on return
                        // and continue, because finally runs in both cases.
                        if (Marshal.IsComObject(account)) Marshal.ReleaseComObject(account);
                    }
                }

                if (first != null)
                {
                    return first.Trim();
                }

                // Last resort when no account qualifies. LooksLikeAddress rejects a value that
                // isn't address-shaped.
                string fallback = session.CurrentUser?.Address;
                return LooksLikeAddress(fallback) ? fallback.Trim() : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static bool LooksLikeAddress(string text)
        {
            return !string.IsNullOrWhiteSpace(text)
                && text.IndexOf('@') > 0
                && text.IndexOf(' ') < 0;
        }
    }
}
