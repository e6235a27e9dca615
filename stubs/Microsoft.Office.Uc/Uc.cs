// Stand-in for the Office UC COM interop types (outside code that no registry serves): only the
// types and members that TeamsClientLib calls, written from its calls. There is no COM here; the
// real objects come from a running Lync or Teams client through UCOfficeIntegration.
namespace Microsoft.Office.Uc
{
    public interface UCOfficeIntegration
    {
        string GetAuthenticationInfo(string version);
        object GetInterface(string version, OIInterface interfaceType);
    }

    public enum OIInterface
    {
        oiInterfaceILyncClient = 1
    }

    public enum ClientState
    {
        ucClientStateSignedOut,
        ucClientStateSigningIn,
        ucClientStateSignedIn,
        ucClientStateSigningOut
    }

    public interface LyncClient
    {
        ClientState State { get; }
        Self Self { get; }
        ContactManager ContactManager { get; }
        ConversationManager ConversationManager { get; }
    }

    public interface Self
    {
        Contact Contact { get; }
    }

    public delegate void ContactInformationChangedEventHandler(Contact source, ContactInformationChangedEventData eventData);

    public interface Contact
    {
        object GetContactInformation(ContactInformationType contactInformationType);
        event ContactInformationChangedEventHandler OnContactInformationChanged;
    }

    public interface ContactInformationChangedEventData
    {
        ContactInformationType[] ChangedContactInformation { get; }
    }

    public interface ContactManager
    {
        ContactSubscription CreateSubscription();
    }

    public enum ContactSubscriptionRefreshRate
    {
        ucSubscriptionRefreshRateLow,
        ucSubscriptionRefreshRateHigh
    }

    public interface ContactSubscription
    {
        void AddContact(Contact contact);
        void RemoveContact(Contact contact);
        void Subscribe(ContactSubscriptionRefreshRate refreshRate, ContactInformationType[] contactInformationTypes);
        void Unsubscribe();
    }

    public enum ContactInformationType
    {
        ucPresenceAvailability,
        ucPresenceActivity,
        ucPresenceActivityId,
        ucPresenceAttributionString,
        ucPresenceDisplayName
    }

    public enum ContactAvailability
    {
        Invalid = -1,
        None = 0,
        Free,
        FreeIdle,
        Busy,
        BusyIdle,
        DoNotDisturb,
        TemporarilyAway,
        Away,
        Offline
    }

    /// <summary>
    /// No members here, while the Office interop conversation manager carries conversation events
    /// and members; code that needs them will not build against this stub.
    /// </summary>
    public interface ConversationManager
    {
    }

    public interface ConversationManagerEventData
    {
    }
}
