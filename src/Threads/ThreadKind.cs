/*
 * Thread kinds: Note or Ai.
 */
namespace Garrotix.Threads;

public enum ThreadKind { Note, Ai }
