using Microsoft.Office.Uc;

namespace TeamsClientLib
{
    public partial class TeamsClient
    {
        #region Contact
        /// <summary>
        /// Gets the client from the integration object and the signed-in user's contact, and
        /// subscribes to that contact's presence.
        /// </summary>
        private void InitContactMe()
        {
            LogMessage("InitContactMe(), start");
            // _officeIntegration and _authorizationInfo must already be set. A failed call or cast
            // throws out of this method before any handler is attached.
            lyncClient = (LyncClient)_officeIntegration.GetInterface(_authorizationInfo, OIInterface.oiInterfaceILyncClient);
            lyncState = lyncClient.State;
            contactMe = lyncClient.Self.Contact;
            userDisplayName = (string)contactMe.GetContactInformation(ContactInformationType.ucPresenceDisplayName);
            // Attached before the subscription starts, so changes from the first refresh reach the
            // handler.
            contactMe.OnContactInformationChanged += contactMe_ContactInformationChanged;

            contactSubscription = lyncClient.ContactManager.CreateSubscription();
            contactSubscription.AddContact(contactMe);
            contactSubscription.Subscribe(ContactSubscriptionRefreshRate.ucSubscriptionRefreshRateHigh, new ContactInformationType[]
            {
                ContactInformationType.ucPresenceAvailability,
                ContactInformationType.ucPresenceActivity,
                ContactInformationType.ucPresenceActivityId,
                ContactInformationType.ucPresenceAttributionString
            });
            LogMessage(string.Format("InitContactMe(), end, '{0}'", userDisplayName));
        }

        /// <summary>
        /// Undoes InitContactMe and drops the client objects, so a later connect starts anew.
        /// </summary>
        private void Cleanup()
        {
            LogMessage("Cleanup(), start");
            // Each step is null-checked, so Cleanup can follow a partly finished InitContactMe or
            // run twice.
            if (contactSubscription != null)
            {
                contactSubscription.Unsubscribe();
                contactSubscription = null;
            }
            if (contactMe != null)
            {
                // Detached before the reference is dropped, so the old contact can no longer call
                // back into this client.
                contactMe.OnContactInformationChanged -= contactMe_ContactInformationChanged;
                contactMe = null;
            }
            lyncClient = null;
            // Cleared here, so InitContactMe needs a new integration object before it can run
            // again.
            _officeIntegration = null;
            userDisplayName = string.Empty;
            LogMessage("Cleanup(), end");
        }
        #endregion
    }
}
