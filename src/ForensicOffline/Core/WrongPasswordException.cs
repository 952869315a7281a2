/*
 * Signals that a supplied password couldn't open a file.
 */
using System;

namespace ForensicOffline.Core;

// Thrown when a password doesn't open a file.
public sealed class WrongPasswordException : Exception {
    public WrongPasswordException() : base("The password is wrong.") { }
}
