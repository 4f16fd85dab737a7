/*
 * Notification kinds: Informational or Blocking.
 */
namespace Garrotix.Notification;

public enum NotificationKind { Informational, Blocking }
