using System;

namespace PrideVex
{
    /// <summary>
    /// The session state the main window follows. Names used two ways are one value each:
    /// Active = Unlock = UserUnlock = SessionUnlocked, and Lock = SessionLock = SessionLocked.
    /// </summary>
    public enum SessionNotification
    {
        Active = 0,
        Unlock = Active,
        UserUnlock = Active,
        SessionUnlocked = Active,
        Lock = 1,
        SessionLock = Lock,
        SessionLocked = Lock,
    }

    public class SessionNotificationEventArgs : EventArgs
    {
        public SessionNotification Notification { get; private set; }

        public SessionNotificationEventArgs(SessionNotification notification)
        {
            Notification = notification;
        }
    }

    public class HotkeyEventArgs : EventArgs
    {
        public int Id { get; private set; }

        public HotkeyEventArgs(int id)
        {
            Id = id;
        }
    }
}
